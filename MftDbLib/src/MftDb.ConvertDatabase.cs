/*
 * Upgrades the database from one version number to the next with raw SQL. Each ConvertDatabase
 * method opens an entities wrapper at ReadCommitted isolation and sets a 600-second command
 * timeout. It then runs its statements through ExecuteSqlCommand and, after the wrapper is
 * disposed, stores the new number under the "MftDBVersion" control value. All of them bracket
 * their work with SPIEnter and SPIExit. An exception that escapes is reported through
 * SPI_AssertErrAttach and makes the method return false, so the stored version is left unchanged.
 * Some steps guard single statements with their own try blocks, so one failed index drop or create
 * does not stop the step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Text;
using LandaRia;
using System.Linq;

namespace MftDbLib {
    public partial class MftDb {

        /// <summary>
        /// Moves the database to version 70 by cleaning FileStates and FileIdDefinitions in a fixed
        /// order. Rows with Flags bit 16 are deleted first, so the later parent, IsFolder and
        /// duplicate passes only see the remaining rows. It returns true and stores 70 only if no
        /// statement throws.
        /// </summary>
        private bool ConvertDatabase69to70() {
            // Handle returned by SPIEnter and handed back to SPIExit in the finally; stays 0 if
            // SPIEnter itself throws.
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    // The two IsFolder updates below ignore states dated 1900-01-01. They decide
                    // by Attributes bit 16 when ArchiveNumber is 0 and by Flags bit 1024
                    // otherwise. Example: a FileId with one folder-like state and one other state
                    // is set to 1 by the first update and back to 0 by the second, so any
                    // non-folder state wins. The ParentFolderId update leaves rows whose
                    // FileStates value is NULL unchanged, because <> against NULL is never true in
                    // SQL.
                    mftEntities.Database.CommandTimeout = 600;

                    // Delete all of the directories in the FileStates table
                    ExecuteSqlCommand(mftEntities, "delete fs from FileStates as fs where (fs.Flags & 16) <> 0 ");

                    // Clear the root path ID. The root path ID will be filled in later when we validate the volume paths
                    ExecuteSqlCommand(mftEntities, "update fs set RootPathId = '00000000-0000-0000-0000-000000000000' from FileStates as fs where fs.RootPathId <> '00000000-0000-0000-0000-000000000000' ");

                    // Update the links for all of the files in the FileStates table --- better to do a massive update than 800 thousand single updates
                    // Note, the parent folder ID stored in the FileId definition table is more accurate because it gets updated every time a path is loaded
                    // The parent link stored in the FileState table is only updated when the file state is outdated during the scan.
                    ExecuteSqlCommand(mftEntities, "update fs Set ParentFolderId = fd.ParentFolderId from FileStates as fs inner join FileIdDefinitions as fd on fs.FileId = fd.FileId where fd.ParentFolderId is not null and fs.ParentFolderId <> fd.ParentFolderId ");

                    // Get the isfolder out of the file states
                    // Set the IsFolder flag for all files who have a folder state in the database 
                    ExecuteSqlCommand(mftEntities, "update fd Set IsFolder=1 from FileIdDefinitions as fd inner join ( select distinct fs2.FileId from FileStates as fs2 " +
                        " where fs2.ModificationDate <> '1900-01-01' and (((fs2.Attributes & 16) <> 0 and fs2.ArchiveNumber = 0) or ((fs2.Flags & 1024) <> 0 and fs2.ArchiveNumber <> 0)) ) as fs on fs.FileId = fd.FileId where fd.IsFolder = 0 ");

                    // Clear the IsFolder flag on files that have a non-folder state in the database
                    ExecuteSqlCommand(mftEntities, "update fd Set IsFolder=0 from FileIdDefinitions as fd inner join ( select distinct fs2.FileId from FileStates as fs2 " +
                        " where fs2.ModificationDate <> '1900-01-01' and ((fs2.ArchiveNumber = 0 and (fs2.Attributes & 16) = 0) or (fs2.ArchiveNumber <> 0 and (fs2.Flags & 1024) = 0)) ) as fs on fs.FileId = fd.FileId where fd.IsFolder = 1 ");


                    // Finds every state that shares FileId, ArchiveNumber and EventDate with at
                    // least one other state, once per partner. Rows come out grouped by that key,
                    // with the highest FileInstanceId first in each group, so the loop below keeps
                    // that first row and deletes the rest.
                    var duplicateStatesQuery = from fs in mftEntities.FileStates.AsNoTracking()
                                 join fs2 in mftEntities.FileStates on new { fs.FileId, fs.ArchiveNumber, fs.EventDate } equals new { fs2.FileId, fs2.ArchiveNumber, fs2.EventDate }
                                 where fs2.FileInstanceId != fs.FileInstanceId
                                 orderby fs.FileId, fs.ArchiveNumber, fs.EventDate, fs.FileInstanceId descending
                                 select fs;

                    // fileId, archiveNumber and eventDate hold the key of the group currently
                    // being walked; a row with a different key starts a new group.
                    long fileId = 0;
                    long archiveNumber = 0;
                    DateTime eventDate = SPIBase.DBDateZero;

                    // Collects the OR-joined terms of the next batched delete; 4096 matches the
                    // flush threshold below plus one term.
                    StringBuilder sql = new StringBuilder(4096);

                    // The whole duplicate set is loaded before any delete runs, so the batched
                    // deletes below cannot change the rows being read. Each state is kept once, in
                    // the order read, so the kept row is not seen again as its own duplicate.
                    List<FileState> duplicates = duplicateStatesQuery.ToList().GroupBy(f => new { f.FileId, f.FileInstanceId }).Select(g => g.First()).ToList();
                    // Example: states 9, 7 and 5 share one key, so the join returns each twice,
                    // ordered 9,9,7,7,5,5, and the grouping leaves 9,7,5. Row 9 changes the
                    // tracked key and is kept; 7 and 5 match it and are added to the delete text.
                    foreach (FileState fStat in duplicates) {
                        // A change in any of the three key parts marks the first,
                        // highest-FileInstanceId row of a new group.
                        if (fStat.FileId != fileId || fStat.ArchiveNumber != archiveNumber || fStat.EventDate != eventDate) {
                            fileId = fStat.FileId;
                            archiveNumber = fStat.ArchiveNumber;
                            eventDate = fStat.EventDate;
                            // Skipping the append here is what keeps the first row of each group
                            // out of every delete.
                            continue;
                        }
                        else {
                            // The separator is added only between terms, so the WHERE clause never
                            // begins with " or ".
                            if (sql.Length > 0)
                                sql.Append(" or ");
                            // Each term selects exactly one state by its FileId and
                            // FileInstanceId; both are numbers formatted straight into the SQL
                            // text.
                            sql.AppendFormat("(FileId={0} and FileInstanceId={1})", fStat.FileId, fStat.FileInstanceId);
                            // Flushes once the text passes 4000 characters, so each delete is
                            // slightly over that length. Clearing the builder afterwards lets the
                            // next batch start empty.
                            if (sql.Length > 4000) {
                                ExecuteSqlCommand(mftEntities, "delete FileStates where " + sql.ToString());
                                sql.Clear();
                            }
                        }
                    }

                    // Sends the last partial batch. It is skipped when there were no duplicates,
                    // or when the final append had just triggered a flush.
                    if (sql.Length > 0) {
                        ExecuteSqlCommand(mftEntities, "delete FileStates where " + sql.ToString());
                        sql.Clear();
                    }

                    // Sets bit 256 on every RootPaths row with IsBackupRoot = 1; the OR keeps the
                    // other bits and repeating it changes nothing.
                    ExecuteSqlCommand(mftEntities, "update rp Set Flags = Flags | 256 from RootPaths as rp where rp.IsBackupRoot = 1 ");

                    // Overwrites FullPath with a fixed literal for the one FileIdDefinitions row
                    // whose FileId is 17303141; ConvertDatabase70to71 issues the same update.
                    ExecuteSqlCommand(mftEntities, "update fd set FullPath='\\Recovery Vault\\Owner\\_Sample City\\Sample Client\\10000.00_Sample Project\\Photos & Fieldwork\\Sample Fieldwork\\Dock Area Panels' from FileIdDefinitions as fd where fd.FileId=17303141 ");
                }

                // Reached only when every statement in the using block ran without throwing; the
                // wrapper has already been disposed at this point.
                ControlValueSet("MftDBVersion", 70);
                return true;
            }
            catch (Exception eAnyError) {
                // Reports the failure; the false result tells the caller the step did not complete
                // and the version was not written.
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                // Runs on both success and failure so the trace opened by SPIEnter is always
                // closed.
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 71 by dropping three foreign keys and repeating the FullPath update.
        /// The statements have no guard of their own, so a drop that throws skips the remaining
        /// statements, returns false and leaves the version unchanged.
        /// </summary>
        private bool ConvertDatabase70to71() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;

                    ExecuteSqlCommand(mftEntities, "ALTER TABLE dbo.FileStates DROP CONSTRAINT FK_FileStates_EncryptionKeys ");
                    ExecuteSqlCommand(mftEntities, "ALTER TABLE dbo.FileStates DROP CONSTRAINT FK_FileStates_Volumes ");
                    ExecuteSqlCommand(mftEntities, "ALTER TABLE dbo.FileIdDefinitions DROP CONSTRAINT FK_FileIdDefinitions_Volumes ");
                    ExecuteSqlCommand(mftEntities, "update fd set FullPath='\\Recovery Vault\\Owner\\_Sample City\\Sample Client\\10000.00_Sample Project\\Photos & Fieldwork\\Sample Fieldwork\\Dock Area Panels' from FileIdDefinitions as fd where fd.FileId=17303141 ");
                }

                ControlValueSet("MftDBVersion", 71);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 72 by rebuilding the FileStates indexes. Each drop and create has its
        /// own catch that reports the error and moves on to the next statement. So the method still
        /// returns true and stores 72 even when some indexes were absent or could not be created.
        /// </summary>
        private bool ConvertDatabase71to72() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;

                    try {
                        // All five drops come before the creates because
                        // IX_VolumeId_FileInstanceId is dropped here and recreated below under the
                        // same name.
                        ExecuteSqlCommand(mftEntities, "DROP INDEX [IX_VolumeId_EventDate] ON [dbo].[FileStates] ");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                    try {
                        ExecuteSqlCommand(mftEntities, "DROP INDEX [IX_VolumeId_FileCreationDate] ON [dbo].[FileStates] ");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                    try {
                        ExecuteSqlCommand(mftEntities, "DROP INDEX [IX_VolumeId_FileInstanceId] ON [dbo].[FileStates] ");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                    try {
                        ExecuteSqlCommand(mftEntities, "DROP INDEX [IX_VolumeId_ParentFolderId_FileId_FileInstanceId] ON [dbo].[FileStates] ");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                    try {
                        ExecuteSqlCommand(mftEntities, "DROP INDEX [IX_VolumeId_ParentFolderId_FileNameKey_FileInstanceId] ON [dbo].[FileStates] ");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                    try {
                        // Declared unique on (VolumeId, FileInstanceId). If existing rows repeat a
                        // pair, the create throws, the error is reported and the step continues
                        // without this index.
                        ExecuteSqlCommand(mftEntities, @"CREATE UNIQUE NONCLUSTERED INDEX [IX_VolumeId_FileInstanceId] ON [dbo].[FileStates] ([VolumeId] ASC,[FileInstanceId] DESC) INCLUDE([Flags]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                    try {
                        // Replaces the dropped ParentFolderId indexes with one keyed on (VolumeId,
                        // ParentFolderId) that carries FileId, ModificationDate, EventDate and
                        // Flags as included columns.
                        ExecuteSqlCommand(mftEntities, @"CREATE NONCLUSTERED INDEX [IX_VolumeId_ParentFolderId] ON [dbo].[FileStates] ([VolumeId] ASC,[ParentFolderId] ASC) INCLUDE([FileId],[ModificationDate],[EventDate],[Flags]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                }

                ControlValueSet("MftDBVersion", 72);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 73 by dropping IX_ParentFolderId_VolumeId from FileStates. A failed
        /// drop is reported but does not stop the version from advancing.
        /// </summary>
        private bool ConvertDatabase72to73() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;
                    try {
                        ExecuteSqlCommand(mftEntities, "DROP INDEX [IX_ParentFolderId_VolumeId] ON [dbo].[FileStates] ");
                    }
                    catch (Exception eAnyError) {
                        SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                    }
                }

                ControlValueSet("MftDBVersion", 73);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 75 by adding a DbId int column, NOT NULL with default 0, to RootGroups
        /// and RuleSets; SQL Server fills existing rows with 0. If the first ALTER throws, the
        /// second is skipped, false is returned and the version stays put.
        /// </summary>
        private bool ConvertDatabase74to75() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;
                    ExecuteSqlCommand(mftEntities, "ALTER TABLE dbo.RootGroups ADD DbId int NOT NULL CONSTRAINT DF_RootGroups_DbId DEFAULT 0 ");
                    ExecuteSqlCommand(mftEntities, "ALTER TABLE dbo.RuleSets ADD DbId int NOT NULL CONSTRAINT DF_RuleSets_DbId DEFAULT 0 ");
                }

                ControlValueSet("MftDBVersion", 75);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 76 by replacing the body of the RootPaths delete trigger. After a
        /// delete that removed rows, the trigger deletes the rows tied to the deleted RootPathIds
        /// in RulePaths, VolumeCheckpoints, Security, QueuedActions (as source or destination) and
        /// DelayedStateScans. It also deletes the RootPaths named by the deleted rows'
        /// BackupRootPathId. Finally it writes one Tombstones row per deleted path with DeleteType
        /// 1 and the UTC time.
        /// </summary>
        private bool ConvertDatabase75to76() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;
                    ExecuteSqlCommand(mftEntities, "ALTER TRIGGER [dbo].[RootPaths_DeleteTrigger] ON [dbo].[RootPaths] AFTER DELETE AS BEGIN if @@rowcount = 0  Return SET NOCOUNT ON; Delete RulePaths Where RootPathId In (Select RootPathId From deleted) Delete RootPaths Where RootPathId <> '00000000-0000-0000-0000-0000000000000000' and RootPathId In (Select BackupRootPathId From deleted) Delete VolumeCheckpoints Where RootPathId In (Select RootPathId From deleted) Delete Security Where RootPathId In (Select RootPathId From deleted) Delete QueuedActions Where DestRootPathId In (Select RootPathId From deleted) Delete QueuedActions Where SourceRootPathId In (Select RootPathId From deleted); Delete DelayedStateScans Where RootPathId In (Select RootPathId From deleted); Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) Select RootPathId, RuleSetId, FileId, RootGroupId, 1, GETUTCDATE(), Path From deleted; END ");
                }

                ControlValueSet("MftDBVersion", 76);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 77 by adding a RetryCount smallint column, NOT NULL with default 0, to
        /// QueuedStateScans, so existing rows start at 0.
        /// </summary>
        private bool ConvertDatabase76to77() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;
                    ExecuteSqlCommand(mftEntities, "ALTER TABLE dbo.QueuedStateScans ADD RetryCount smallint NOT NULL CONSTRAINT DF_QueuedStateScans_RetryCount DEFAULT 0 ");
                }

                ControlValueSet("MftDBVersion", 77);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }

        /// <summary>
        /// Moves to version 78 by recreating the Volumes index on (ServerId, VolumePath) under the
        /// name IX_ServerId_VolumePath.
        /// </summary>
        private bool ConvertDatabase77to78() {
            int hDebugLogLevel = 0;

            try {
                hDebugLogLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.SPITrcEnterExitLvl_0);

                using (MFTEntitiesWrapper mftEWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false)) {
                    MftEntities mftEntities = mftEWrapper.MFTEntities;
                    mftEntities.Database.CommandTimeout = 600;
                    // Tries the drop under the current name first, then under
                    // IX_ServerIdVolumePath. Failures of both are swallowed without a report, so
                    // an index missing under either name does not stop the step.
                    try {
                        ExecuteSqlCommand(mftEntities, "DROP INDEX IX_ServerId_VolumePath ON dbo.Volumes ");
                    }
                    catch (Exception) {
                        try {
                            ExecuteSqlCommand(mftEntities, "DROP INDEX IX_ServerIdVolumePath ON dbo.Volumes ");
                        }
                        catch (Exception) {
                        }
                    }
                    // Not guarded: if this create throws, for example because the index still
                    // exists, the outer catch returns false and 78 is not stored.
                    ExecuteSqlCommand(mftEntities, "CREATE NONCLUSTERED INDEX IX_ServerId_VolumePath ON dbo.Volumes (ServerId, VolumePath) WITH(STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY] ");
                }

                ControlValueSet("MftDBVersion", 78);
                return true;
            }
            catch (Exception eAnyError) {
                SPIBaseSource.SPI_AssertErrAttach(eAnyError, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(hDebugLogLevel);
            }
        }
    }
}
