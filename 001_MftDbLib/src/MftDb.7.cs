using System;

namespace MftDbLib
{
    public partial class MftDb
    {
        #region REPO_ENUMS
        /// <summary>
        /// Bit flags, so options combine with bitwise OR; keep each value a distinct power of two.
        /// </summary>
        [Flags]
        public enum ValidateDB_Options
        {
            /// <summary>
            /// Zero means no options set.
            /// </summary>
            None = 0,
            ForcePrompt = 1,
            PromptOnError = 2,
            CreateNewDB = 4,
            AcceptPriorVersion = 0x08
        }
        #endregion
    }
}
