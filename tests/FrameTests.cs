/*
 * Unit tests that check EPSO3 frame building and parsing against fixed byte vectors, the
 * changed-objects frame with and without CRC, how an object's class is read from its name, and
 * which device finder each kind of connection parameters gets. Frames are written as strings,
 * turned into bytes by Bytes and parsed with Epso3Frame.TryParse or
 * AnythingChangedEpso3Frame.TryParse. No test opens a port or a session; a Racs4NetManager is only
 * constructed.
 */
using System;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Finder;
using Dratara.Infrastructure.Communication.Epso3Net.Views;
using Dratara.Infrastructure.Communication.Racs4Net;
using Xunit;

namespace Dratara.Infrastructure.Communication.Epso3Net.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// A device-sent changed-objects frame with the CRC option set. Bytes 9 and 10 hold the
        /// CRC, and the changed-objects test expects objects 2 and 5 from it.
        /// </summary>
        private static readonly byte[] ChangedWithCrc = { 0x02, 0x03, 0x44, 0x43, 0x02, 0x30, 0x32, 0x30, 0x35, 0xE1, 0x5D, 0x03 };

        /// <summary>
        /// Casts each char straight to a byte, so control characters such as \x02 pass through
        /// unchanged. Literals are split after each \x escape that a hex digit follows, because a
        /// C# \x escape takes up to four hex digits: "\x00DE" would be read as one char.
        /// </summary>
        private static byte[] Bytes(string text)
        {
            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++) bytes[i] = (byte)text[i];
            return bytes;
        }

        [Fact]
        public void ReadFrameMatchesTheTestVector()
        {
            // Byte-for-byte comparison of the whole frame for address 3, object 10 and property
            // SV.
            Assert.Equal(new byte[] { 0x02, 0x03, 0x48, 0x52, 0x00, 0x41, 0x3A, 0x53, 0x56, 0x03 },
                         FrameFactory.CreateReadObjectPropertyFrame(3, 10, "SV"));
        }

        [Fact]
        public void DeviceAnswerAndRefusalAreParsed()
        {
            Epso3Frame frame;
            Assert.True(Epso3Frame.TryParse(Bytes("\x02\x03" + "DR\x00" + "DEV 0\x03"), out frame));
            Assert.Equal(SenderCode.Device, frame.Sender);
            Assert.Equal(FunctionCode.Read, frame.Function);
            Assert.False(frame.Options.Error);
            Assert.Equal("DEV 0", frame.Parameter);

            Assert.True(Epso3Frame.TryParse(Bytes("\x02\x03" + "DN\x01" + "E01\x03"), out frame));
            Assert.Equal(FunctionCode.FNack, frame.Function);
            Assert.True(frame.Options.Error);
            Assert.Equal("E01", frame.Parameter);
        }

        [Fact]
        public void OPCParameterValIsTheValueOfAnOPCAndTheParameterOfOthers()
        {
            Epso3Frame frame;
            Assert.True(Epso3Frame.TryParse(Bytes("\x02\x01" + "DO\x00" + "2:NA:INP 1:A\x03"), out frame));
            Assert.Equal("INP 1:A", frame.OPCParameterVal());
            Assert.True(Epso3Frame.TryParse(Bytes("\x02\x01" + "DR\x00" + "2:NA\x03"), out frame));
            Assert.Equal("2:NA", frame.OPCParameterVal());
        }

        [Fact]
        public void TryParseRefusesShortForeignAndBadCrcBytes()
        {
            Epso3Frame frame;
            // Only five bytes, under the six that TryParse requires.
            Assert.False(Epso3Frame.TryParse(Bytes("\x02\x01" + "DR\x03"), out frame));
            Assert.False(Epso3Frame.TryParse(Bytes("\x01\x01" + "DR\x00" + "1\x03"), out frame));
            Assert.False(Epso3Frame.TryParse(Bytes("\x02\x01" + "XR\x00" + "1\x03"), out frame));
            Assert.False(Epso3Frame.TryParse(Bytes("\x02\x01" + "DX\x00" + "1\x03"), out frame));
            var badCrc = (byte[])ChangedWithCrc.Clone();
            // Flipping the low bit of byte 10, the second CRC byte, is enough to make the
            // recomputed CRC differ.
            badCrc[10] ^= 1;
            Assert.False(Epso3Frame.TryParse(badCrc, out frame));
        }

        [Fact]
        public void ChangedObjectsAreReadWithAndWithoutCrc()
        {
            var frame = new AnythingChangedEpso3Frame(3, true);
            // Only the first five bytes are compared, because the two CRC bytes follow them.
            Assert.Equal(Bytes("\x02\x03" + "HC\x02"), new ArraySegment<byte>(frame.FrameBytes, 0, 5).ToArray());
            Assert.True(AnythingChangedEpso3Frame.TryParse(ChangedWithCrc, true, ref frame));
            Assert.Equal(new byte[] { 2, 5 }, frame.ChangedObjects);
            // The same CRC-carrying bytes are expected to fail through the overload that takes no
            // CRC flag.
            Assert.False(AnythingChangedEpso3Frame.TryParse(ChangedWithCrc, ref frame));

            frame = new AnythingChangedEpso3Frame(3);
            Assert.True(AnythingChangedEpso3Frame.TryParse(Bytes("\x02\x03" + "DC\x00" + "0A\x03"), ref frame));
            Assert.Equal(new byte[] { 10 }, frame.ChangedObjects);
            // A Read frame is refused even though its parameter would parse.
            Assert.False(AnythingChangedEpso3Frame.TryParse(Bytes("\x02\x03" + "DR\x00" + "0A\x03"), ref frame));
        }

        [Fact]
        public void ObjectClassIsParsedFromTheName()
        {
            Assert.Equal(ObjectClassCode.Device, ObjectClass.Parse("DEV 0"));
            Assert.Equal(ObjectClassCode.Input, ObjectClass.Parse("INP 2"));
            Assert.Equal(ObjectClassCode.Output, ObjectClass.Parse("OUT 1"));
            Assert.Equal(ObjectClassCode.Display, ObjectClass.Parse("LCD"));
            Assert.Equal(ObjectClassCode.Credential, ObjectClass.Parse("CDI 1"));
            Assert.Equal(ObjectClassCode.Keyboard, ObjectClass.Parse("KBD"));
            // A name that matches none of the other cases is expected to give General.
            Assert.Equal(ObjectClassCode.General, ObjectClass.Parse("ABC"));
        }

        [Fact]
        public void FactoryChoosesTheFinderOfTheChannel()
        {
            Assert.IsType<RsEpsoDeviceFinder>(EpsoDeviceFinderFactory.Create(new RSConnectionParameters()));
            // Racs4NetConnectionParameters derives from LanConnectionParameters but reports its
            // own channel, and it must still get a different finder from the plain LAN parameters.
            Assert.IsType<RacsEpsoDeviceFinder>(EpsoDeviceFinderFactory.Create(
                new Racs4NetConnectionParameters { Racs4NetManager = new Racs4NetManager() }));
            var finder = EpsoDeviceFinderFactory.Create(new LanConnectionParameters());
            Assert.IsType<DefaultEpsoDeviceFinder>(finder);
            // The default finder is expected to throw when Find is called, rather than returning
            // an empty result.
            Assert.Throws<ArgumentOutOfRangeException>(() => finder.Find(4, 3));
        }
    }
}
