// Stand-in for the maker's SPIStdEnumLib, not in this repository: only the members MftDbLib calls.
using System;

namespace SPIStdEnumLib
{
    /// <summary>MFT ids and the enums the MFT entities display their coded columns with.</summary>
    public class MFTEnums
    {
        public static readonly Guid AlwaysOnIntervalId = new Guid("5e0c1a52-3f43-4b8e-9c1d-0a7f6b2e4d01");
        public static readonly Guid ManualStartScheduleId = new Guid("5e0c1a52-3f43-4b8e-9c1d-0a7f6b2e4d02");

        [Flags] public enum FileIdDefinition_Flags { None = 0 }
        [Flags] public enum FileState_Flags { None = 0 }
        [Flags] public enum HubControl_Flags { None = 0 }
        [Flags] public enum HistoryDatabase_Flags { None = 0 }
        public enum QueuedAction_ActionCodes { None = 0 }
        /// <summary>Low 24 bits: flags; bits 24-30: the retry reason, an SPILogEnums.EventCategory.</summary>
        [Flags] public enum QueuedAction_Flags { None = 0, Mask = 0x00FFFFFF, RetryReasonMask = 0x7F000000 }
        [Flags] public enum QueuedArchiveThin_Flags { None = 0 }
        /// <summary>Low 16 bits: flags; bits 16-23: the scan reason; bits 24-30: the retry reason.</summary>
        [Flags] public enum QueuedFolderScan_Flags { None = 0, Mask = 0x0000FFFF, ScanReasonMask = 0x00FF0000, RetryReasonMask = 0x7F000000 }
        /// <summary>Low 16 bits: flags; bits 24-30: the retry reason.</summary>
        [Flags] public enum QueuedStateScan_Flags { None = 0, Mask = 0x0000FFFF, RetryReasonMask = 0x7F000000 }
        [Flags] public enum RootCheckpoint_Flags { None = 0 }
        [Flags] public enum RootGroup_Flags { None = 0 }
        [Flags] public enum RootPath_Flags { None = 0 }
        public enum StorageTypes : short { None = 0, S3, Azure, AzureBlob, AzureFile, FileCatalyst, FTP, GoogleCloud }
        public enum Rule_Methods { None = 0 }
        [Flags] public enum Rule_Flags { None = 0 }
        [Flags] public enum Rule_Flags2 { None = 0 }
        [Flags] public enum RuleSet_Flags { None = 0 }
        [Flags] public enum RuleSet_Flags2 { None = 0 }
        public enum Schedule_RepeatValues { None = 0 }
        [Flags] public enum Schedule_Flags { None = 0 }
        public enum DesktopRootNodeTypes { None = 0 }
        [Flags] public enum ProductFlags { None = 0 }
        [Flags] public enum Server_Flags { None = 0 }
        [Flags] public enum Server_ServiceConfigsFlags { None = 0 }
        [Flags] public enum SmtpProfile_Flags { None = 0 }
        public enum Tombstone_DeleteTypes { None = 0 }
        [Flags] public enum Tombstone_Flags { None = 0 }
        [Flags] public enum Trigger_Flags { None = 0 }
        [Flags] public enum TriggerAction_Flags { None = 0 }
        [Flags] public enum TriggerAction_Flags2 { None = 0 }
        [Flags] public enum TriggerEvent_Flags { None = 0 }
        [Flags] public enum TriggerEventGroup_Flags { None = 0 }
        [Flags] public enum Volume_Flags { None = 0 }
    }

    public class SPILogEnums
    {
        public enum EventCategory { NONE = 0 }
    }

    public class SPIEnums
    {
        [Flags] public enum PermissionGrantedFlags { None = 0 }
    }

    public class WinAPIs
    {
        public enum NetworkTypes { None = 0 }
        public enum SV_101_TYPES { None = 0 }
    }
}
