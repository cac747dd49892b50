/*
 * Builds the host's 'C' poll, which has an empty parameter, and parses its answer into object
 * indexes, two hex digits per index.
 */
using System.Globalization;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication
{
    /// <summary>
    /// The 'C' poll for changed objects, and the indexes that its answer lists.
    /// </summary>
    public class AnythingChangedEpso3Frame : Epso3Frame
    {
        public AnythingChangedEpso3Frame(byte id)
            : this(id, false)
        {
        }

        public AnythingChangedEpso3Frame(byte id, bool useCRC)
            : base(id, SenderCode.Host, FunctionCode.AnythingChanged, new Epso3FrameOptions { CRC = useCRC }, string.Empty)
        {
            // Starts empty, so ChangedObjects is not null before a parse fills it.
            ChangedObjects = new byte[0];
        }

        /// <summary>
        /// Gets the indexes of the changed objects.
        /// </summary>
        public byte[] ChangedObjects { get; private set; }

        public static bool TryParse(byte[] data, ref AnythingChangedEpso3Frame frame)
        {
            return TryParse(data, false, ref frame);
        }

        public static bool TryParse(byte[] data, bool useCRC, ref AnythingChangedEpso3Frame frame)
        {
            Epso3Frame answer;
            // Rejects the answer if the base parse fails, the function is not 'C', the CRC flag
            // differs from useCRC, or the parameter has an odd length.
            if (!Epso3Frame.TryParse(data, out answer) || answer.Function != FunctionCode.AnythingChanged
                || answer.Options.CRC != useCRC || answer.Parameter.Length % 2 != 0) return false;
            // Example: parameter "0210" gives [2, 16]. An empty parameter gives an empty array and
            // true.
            var changed = new byte[answer.Parameter.Length / 2];
            for (int i = 0; i < changed.Length; i++)
            {
                if (!byte.TryParse(answer.Parameter.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out changed[i])) return false;
            }
            // Only ChangedObjects of the passed frame is written, and only on success. A null
            // frame throws here.
            frame.ChangedObjects = changed;
            return true;
        }
    }
}
