using System;

namespace MftDbLib
{
    public partial class MftDb
    {
        #region Enums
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
            AcceptPriorVersion = 0x08,
            ForceCredentials = 0x10
        }

        /// <summary>
        /// The unit of an archive rule interval's retention, kept in ArchiveRuleInterval.Flags.
        /// </summary>
        public enum RetentionPolicyFlags
        {
            Days = 1,
            Weeks = 2,
            Months = 4,
            Years = 8
        }
        #endregion
    }
}
