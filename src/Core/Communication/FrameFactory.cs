/*
 * Builds the host's read and set frames with default options, so without error or CRC flags. The
 * object number is written in uppercase hex without padding and joined to the other fields by ':'.
 * For example, object 10, property "SV" and value "1" give the parameter "A:SV:1".
 */
namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication
{
    /// <summary>
    /// Builds the frames that the host sends.
    /// </summary>
    public static class FrameFactory
    {
        public static byte[] CreateReadObjectPropertyFrame(byte id, int objectNo, string property)
        {
            return new Epso3Frame(id, SenderCode.Host, FunctionCode.Read, new Epso3FrameOptions(),
                                  objectNo.ToString("X") + ":" + property).FrameBytes;
        }

        public static byte[] CreateSetObjectPropertyFrame(byte id, int objectNo, string property, string value)
        {
            return new Epso3Frame(id, SenderCode.Host, FunctionCode.Set, new Epso3FrameOptions(),
                                  objectNo.ToString("X") + ":" + property + ":" + value).FrameBytes;
        }
    }
}
