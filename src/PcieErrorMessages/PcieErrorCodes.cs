/*
 * Maps integer status codes from PCIe device operations to English message text, using one static
 * dictionary built in the static constructor. The codes are zero or negative and do not form a
 * contiguous range. The -255 entry carries a {0} placeholder, so its text is meant to be formatted
 * with the unrecognized code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PcieErrorMessages
{
    class PcieErrorCodes
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static PcieErrorCodes()
        {
            ErrorMessages = new Dictionary<int, string>
            {
                { 0, "No error" },
                { -1, "Pcie handle invalid." },
                { -2, "Pcie bus id format don't correct." },
                { -3, "Device path invalid." },
                { -4, "Unkown error when exit initialize." },
                { -5, "Set device offset address fail." },
                { -6, "Write data fail." },
                { -7, "Read data fail." },
                { -8, "Buffer size is zero." },
                { -16, "Read data over range the 4GByte once." },
                { -23, "File handle is null." },
                { -24, "There specificed device is not exist." },
                { -25, "There is not any pcie device in this tester." },
                { -255, "There is an undefine error code {0}" }
            };
        }

        /// <summary>
        /// Filled by the static constructor before first access; the field is neither readonly nor
        /// private, so other code in the assembly can replace or change it.
        /// </summary>
        internal static Dictionary<int, string> ErrorMessages;
    }
}
