-- DBInitialize.sql: schema objects the entity model does not create.
-- MftDb.CreateNewDatabaseAsync runs it after the tables exist; ValidateDBAsync runs it again
-- on schema 74 to 76 when IX_RootGroupId_FileInstanceId is missing.
-- ExecuteSQLScriptAsync splits batches at lines holding only GO and cuts every line at its
-- first double hyphen, so statements below carry no comments. Every batch checks before it
-- changes anything, so running the script again is harmless.

-- FileStates indexes (IX_VolumeId_* as ConvertDatabase71to72 makes them).
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.FileStates') AND name = N'IX_RootGroupId_FileInstanceId')
	CREATE NONCLUSTERED INDEX [IX_RootGroupId_FileInstanceId] ON [dbo].[FileStates] ([RootGroupId] ASC, [FileInstanceId] DESC) INCLUDE ([Flags])
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.FileStates') AND name = N'IX_VolumeId_FileInstanceId')
	CREATE UNIQUE NONCLUSTERED INDEX [IX_VolumeId_FileInstanceId] ON [dbo].[FileStates] ([VolumeId] ASC, [FileInstanceId] DESC) INCLUDE ([Flags])
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.FileStates') AND name = N'IX_VolumeId_ParentFolderId')
	CREATE NONCLUSTERED INDEX [IX_VolumeId_ParentFolderId] ON [dbo].[FileStates] ([VolumeId] ASC, [ParentFolderId] ASC) INCLUDE ([FileId], [ModificationDate], [EventDate], [Flags])
GO

-- Volumes index (ConvertDatabase77to78; older databases may hold it as IX_ServerIdVolumePath).
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Volumes') AND name IN (N'IX_ServerId_VolumePath', N'IX_ServerIdVolumePath'))
	CREATE NONCLUSTERED INDEX [IX_ServerId_VolumePath] ON [dbo].[Volumes] ([ServerId], [VolumePath])
GO

-- ChangeLogs indexes (ConvertDatabase68to69).
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ChangeLogs') AND name = N'IX_AlterDate')
	CREATE NONCLUSTERED INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ([AlterDate] ASC)
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ChangeLogs') AND name = N'IX_TableName_AlterDate')
	CREATE NONCLUSTERED INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] ([TableName] ASC, [AlterDate] ASC)
GO

-- Tombstones defaults: RootPaths_DeleteTrigger inserts rows without TombstoneId and Flags.
IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID(N'dbo.Tombstones') AND parent_column_id = COLUMNPROPERTY(OBJECT_ID(N'dbo.Tombstones'), N'TombstoneId', 'ColumnId'))
	ALTER TABLE [dbo].[Tombstones] ADD CONSTRAINT [DF_Tombstones_TombstoneId] DEFAULT (NEWID()) FOR [TombstoneId]
GO
IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID(N'dbo.Tombstones') AND parent_column_id = COLUMNPROPERTY(OBJECT_ID(N'dbo.Tombstones'), N'Flags', 'ColumnId'))
	ALTER TABLE [dbo].[Tombstones] ADD CONSTRAINT [DF_Tombstones_Flags] DEFAULT (0) FOR [Flags]
GO

-- RootPaths delete trigger (the body ConvertDatabase75to76 gives it), replaced on every run.
IF OBJECT_ID(N'dbo.RootPaths_DeleteTrigger', N'TR') IS NOT NULL
	DROP TRIGGER [dbo].[RootPaths_DeleteTrigger]
GO
CREATE TRIGGER [dbo].[RootPaths_DeleteTrigger] ON [dbo].[RootPaths] AFTER DELETE AS
BEGIN
	IF @@ROWCOUNT = 0 RETURN;
	SET NOCOUNT ON;
	DELETE [dbo].[RulePaths] WHERE [RootPathId] IN (SELECT [RootPathId] FROM deleted);
	DELETE [dbo].[RootPaths] WHERE [RootPathId] <> '00000000-0000-0000-0000-000000000000' AND [RootPathId] IN (SELECT [BackupRootPathId] FROM deleted);
	DELETE [dbo].[VolumeCheckpoints] WHERE [RootPathId] IN (SELECT [RootPathId] FROM deleted);
	DELETE [dbo].[Security] WHERE [RootPathId] IN (SELECT [RootPathId] FROM deleted);
	DELETE [dbo].[QueuedActions] WHERE [DestRootPathId] IN (SELECT [RootPathId] FROM deleted);
	DELETE [dbo].[QueuedActions] WHERE [SourceRootPathId] IN (SELECT [RootPathId] FROM deleted);
	DELETE [dbo].[DelayedStateScans] WHERE [RootPathId] IN (SELECT [RootPathId] FROM deleted);
	INSERT INTO [dbo].[Tombstones] ([GuidKey], [GuidKey2], [BigIntKey], [BigIntKey2], [DeleteType], [DeleteDate], [Description])
		SELECT [RootPathId], [RuleSetId], [FileId], [RootGroupId], 1, GETUTCDATE(), [Path] FROM deleted;
END
GO
