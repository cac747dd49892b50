using System;
using System.Collections.Generic;
using System.Text;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication
{
    /// <summary>
    /// Who sent a frame.
    /// </summary>
    public enum SenderCode : byte
    {
        Host = (byte)'H',
        Device = (byte)'D'
    }

    /// <summary>
    /// What a frame asks or answers.
    /// </summary>
    public enum FunctionCode : byte
    {
        Read = (byte)'R',
        Set = (byte)'S',
        AnythingChanged = (byte)'C',
        OPC = (byte)'O',
        FNack = (byte)'N'
    }

    /// <summary>
    /// The options byte of a frame.
    /// </summary>
    public class Epso3FrameOptions
    {
        /// <summary>
        /// The frame reports an error (bit 0).
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// The frame carries a CRC (bit 1).
        /// </summary>
        public bool CRC { get; set; }
    }

    /// <summary>
    /// An EPSO3 frame: STX, address, sender, function, options, parameter, [CRC], ETX.
    /// </summary>
    public class Epso3Frame
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;

        public Epso3Frame(byte address, SenderCode sender, FunctionCode function, Epso3FrameOptions options, string parameter)
        {
            Address = address;
            Sender = sender;
            Function = function;
            Options = options;
            Parameter = parameter;
        }

        #region Properties

        public byte Address { get; private set; }
        public SenderCode Sender { get; private set; }
        public FunctionCode Function { get; private set; }
        public Epso3FrameOptions Options { get; private set; }
        public string Parameter { get; private set; }

        /// <summary>
        /// Gets the bytes of the frame.
        /// </summary>
        public byte[] FrameBytes
        {
            get
            {
                var bytes = new List<byte> { STX, Address, (byte)Sender, (byte)Function };
                bytes.Add((byte)((Options.Error ? 1 : 0) | (Options.CRC ? 2 : 0)));
                bytes.AddRange(Encoding.ASCII.GetBytes(Parameter));
                if (Options.CRC)
                {
                    ushort crc = Crc(bytes.ToArray(), 1, bytes.Count - 1);
                    bytes.Add((byte)(crc >> 8));
                    bytes.Add((byte)crc);
                }
                bytes.Add(ETX);
                return bytes.ToArray();
            }
        }

        #endregion

        /// <summary>
        /// The value part of an OPC frame's parameter; the whole parameter of any other frame.
        /// </summary>
        public string OPCParameterVal()
        {
            if (Function != FunctionCode.OPC) return Parameter;
            string[] parts = Parameter.Split(new[] { ':' }, 3);
            return parts.Length < 3 ? string.Empty : parts[2];
        }

        public static bool TryParse(byte[] data, out Epso3Frame frame)
        {
            frame = null;
            if (data == null || data.Length < 6 || data[0] != STX || data[data.Length - 1] != ETX) return false;
            if (!Enum.IsDefined(typeof(SenderCode), data[2]) || !Enum.IsDefined(typeof(FunctionCode), data[3])) return false;
            var options = new Epso3FrameOptions { Error = (data[4] & 1) != 0, CRC = (data[4] & 2) != 0 };
            int end = data.Length - 1;
            if (options.CRC)
            {
                end -= 2;
                if (end < 5 || Crc(data, 1, end - 1) != (ushort)((data[end] << 8) | data[end + 1])) return false;
            }
            frame = new Epso3Frame(data[1], (SenderCode)data[2], (FunctionCode)data[3], options,
                                   Encoding.ASCII.GetString(data, 5, end - 5));
            return true;
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF).
        /// </summary>
        private static ushort Crc(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
