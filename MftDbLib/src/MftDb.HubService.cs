/*
 * Prepares the hub database for the local machine's service and registers the local machine as a
 * hub in a new database. InitHubDBForServiceAsync loads the configuration if needed, validates the
 * database, and sets _IsHubService from the local machine's Server row. If the machine is a hub,
 * it confirms a ServerId exists and rebuilds the config dataset; outcomes come back as returned
 * SPIException values. SetHubIdForNewDatabaseAsync takes the next free HubId into _HubId, creates
 * or updates the local Server row, creates the HubControl master-range row with ServerId 0 when it
 * is absent, and adds a HubControl row for this server. Both methods pair SPIEnter with SPIExit
 * for tracing.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using static SPIEntityHelperLib.EntityHelper;
using static SPIStdBaseWLib.SPIBaseW;

namespace MftDbLib
{
	public partial class MftDb
	{
		/// <summary>
		/// Returns null on success; otherwise it returns an SPIException describing why
		/// initialization stopped, so callers test the result instead of catching.
		/// </summary>
		public async Task<LandaRia.SPIException> InitHubDBForServiceAsync()
		{
			int spiEnter = 0;
			// This default result is shared by the two early returns: the config has no rows, or
			// the machine is not a hub.
			LandaRia.SPIException spiException = new LandaRia.SPIException(SPIBaseSource.cSPI, false, null, 0, "Not a hub service. ", LandaRia.SPIBase.EventSeverity.Error, LandaRia.SPIBase.EventCategory.DBMaintenance, "");
			try
			{
				spiEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InitHubDBForServiceAsync", LandaRia.SPIBase.EnterExitTraceLevels.Full);
				if (MftDb.MftDBDataSet == null)
				{
					LoadMFTDbConfig();
				}
				if (MftDb.MftDBDataSet.DBConfig.Count() == 0)
				{
					return spiException;
				}
				// A validation failure is returned as-is, before any Servers query runs.
				LandaRia.SPIException validateException = await ValidateDBAsync(null, null, ValidateDB_Options.None);
				if (validateException != null)
				{
					return validateException;
				}
				using (MFTEntitiesWrapper wrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
				{
					MftEntities entities = wrapper.MFTEntities;
					// Both sides are upper-cased, so the name match ignores case; selecting true
					// and taking FirstOrDefault yields false when no row matches with a nonzero
					// HubId.
					_IsHubService = entities.Servers.Where((Server s) => s.ServerName.ToUpper() == SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper && s.HubId != 0).Select((Server s) => true).FirstOrDefault();
				}
				if (!IsHubService)
				{
					return spiException;
				}
				using (MFTEntitiesWrapper wrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
				{
					MftEntities EntitiesContext = wrapper.MFTEntities;
					// FirstOrDefault gives 0 when no row matches; the exception thrown then is
					// turned by the catch below into a Critical "Unable to open database" result.
					if (ExecuteLinqQuery(() => (from s in EntitiesContext.Servers
						where s.ServerName == SPIStdBaseWLib.MachineName.LocalMachine.ComputerName
						select s.ServerId).FirstOrDefault(), "SourceAgentId") == 0)
					{
						throw new ApplicationException("No agent configuration was found for the local machine in the Hub Database. ");
					}
				}
				// Reached only after the machine is confirmed as a hub that has a server row.
				BuildDBConfigDataset(false, 0);
				return null;
			}
			catch (Exception ex)
			{
				// Every exception, including the one thrown above, is written to the event log and
				// returned instead of being rethrown.
				spiException = new LandaRia.SPIException(SPIBaseSource.cSPI, ex, 0, "Unable to open database. ", LandaRia.SPIBase.EventSeverity.Critical, LandaRia.SPIBase.EventCategory.DBOpenClose, "");
				using (SPIStdBaseWLib.SPIBaseW spiBaseW = new SPIStdBaseWLib.SPIBaseW(SPIBaseSource.cSPI))
				{
					spiBaseW.SPI_LogEvent(spiException.ToString(), EventLogEntryType.Error, 0);
				}
				return spiException;
			}
			finally
			{
				// Runs on every path, including the early returns, so each SPIEnter is matched by
				// an SPIExit.
				SPIBaseSource.cSPI.SPIExit(spiEnter);
			}
		}

		/// <summary>
		/// Works on the caller's context and calls SaveChangesAsync three times: after the server
		/// step, after the master range step, and after adding the local hub control row.
		/// </summary>
		public async Task SetHubIdForNewDatabaseAsync(MftEntities EntitiesContext, string AgentReg1, string AgentReg2, X509FindType AgentCertFindType, string AgentCertMatchValue)
		{
			int spiEnter = 0;
			try
			{
				spiEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetHubIdForNewDatabaseAsync", LandaRia.SPIBase.EnterExitTraceLevels.Full);
				string CurrentMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
				// If the largest HubId among servers is 3, _HubId becomes 4; checked makes a
				// result beyond short.MaxValue throw instead of wrapping.
				_HubId = checked((short)(1 + EntitiesContext.Servers.Max((Server s) => s.HubId)));
				if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
				{
					SPIBaseSource.cSPI.cSPILog.InsertMsg($"HubId set to {_HubId:n0}", true, true);
				}
				// When no row has exactly this machine name, a new row is built with mostly empty
				// or zero defaults.
				Server server = await EntitiesContext.Servers.Where((Server s) => s.ServerName == CurrentMachine).FirstOrDefaultAsync();
				if (server == null)
				{
					// The new ServerId is one past the largest existing one; for example, a
					// maximum of 12 gives 13.
					int newServerId = checked(EntitiesContext.Servers.Select((Server s) => s.ServerId).Max() + 1);
					Server newServer = new Server();
					newServer.AgentOptions = 0;
					newServer.AgentReg1 = "";
					newServer.AgentReg2 = "";
					newServer.AgentTracePath = "";
					newServer.AlterDate = DateTime.UtcNow;
					newServer.AlterHubId = 0;
					newServer.AlterUser = UserAndMachineNames;
					newServer.CertFindType = (int)X509FindType.FindByTimeNotYetValid;
					newServer.CertMatchValue = "";
					newServer.ClientId = "";
					newServer.DateChecked = LandaRia.SPIBase.DBDateZero;
					newServer.DBReg1 = "";
					newServer.DBReg2 = "";
					newServer.DomainName = "";
					newServer.Flags = 256;
					newServer.HistoryRetention = 0;
					newServer.HubId = _HubId;
					newServer.IsEnabled = true;
					newServer.LicensedUse = 0;
					newServer.MaxBlockSizeK = 0;
					newServer.MaxDiskBusy = 0f;
					newServer.MaxFileCopies = 0;
					newServer.NetSubType = 0;
					newServer.NetType = 0;
					newServer.ProductUse = 4;
					newServer.Provider = "";
					newServer.Security = "";
					newServer.Security2 = 0;
					newServer.SendIPAddress = "";
					newServer.ServerId = newServerId;
					newServer.ServerName = CurrentMachine;
					newServer.ServiceConfigFlags = 0;
					newServer.ServiceVersion = "";
					newServer.StorageAccessName = "";
					newServer.StorageType = 0;
					newServer.SV_Flags = 0;
					newServer.SV_Type = 0;
					newServer.SystemLimitBytesPerMS = 0f;
					newServer.SystemLimitPercentOfNet = 0f;
					newServer.VersionMajor = 0;
					newServer.VersionMinor = 0;
					server = newServer;
					EntitiesContext.Servers.Add(server);
					// A new server gets two listener rows on port 7033 with binding type 2. One
					// has EncryptionType 0 and Flags 0; the other uses the default config
					// encryption type and Flags 64.
					AgentConfig plainListener = new AgentConfig();
					plainListener.AgentConfigId = Guid.NewGuid();
					plainListener.AgentId = server.ServerId;
					plainListener.BindingType = 2;
					plainListener.EncryptionType = 0;
					plainListener.Flags = 0;
					plainListener.PortNumber = 7033;
					plainListener.ListenAccessName = "";
					plainListener.AlterDate = DateTime.UtcNow;
					plainListener.AlterUser = UserAndMachineNames;
					plainListener.AlterHubId = 0;
					EntitiesContext.AgentConfigs.Add(plainListener);
					AgentConfig encryptedListener = new AgentConfig();
					encryptedListener.AgentConfigId = Guid.NewGuid();
					encryptedListener.AgentId = server.ServerId;
					encryptedListener.BindingType = 2;
					encryptedListener.EncryptionType = (int)SPIComConfigLib.ConnectionConfig.DefaultConfigEncryptionType;
					encryptedListener.Flags = 64;
					encryptedListener.PortNumber = 7033;
					encryptedListener.ListenAccessName = "";
					encryptedListener.AlterDate = DateTime.UtcNow;
					encryptedListener.AlterUser = UserAndMachineNames;
					encryptedListener.AlterHubId = 0;
					EntitiesContext.AgentConfigs.Add(encryptedListener);
				}
				// These values apply to both new and existing rows, so an existing row also takes
				// the caller's registration and certificate values and the new HubId.
				server.ProductUse = 4;
				server.AgentReg1 = AgentReg1;
				server.AgentReg2 = AgentReg2;
				server.CertFindType = (int)AgentCertFindType;
				server.CertMatchValue = AgentCertMatchValue;
				server.HubId = HubId;
				if (HubId != 0)
				{
					// The flag is OR'ed in, so other ServiceConfigFlags bits on an existing row
					// are kept.
					server.ServiceConfigFlags |= 128;
				}
				await SaveChangesAsync(EntitiesContext);
				// The HubControl row with ServerId 0 holds the master range, so it is created only
				// when it is missing.
				if (ExecuteLinqQuery(() => EntitiesContext.HubControls.FirstOrDefault((HubControl c) => c.ServerId == 0), "MasterRanageRecord") == null)
				{
					// Grouping by a constant folds all HubControl rows into one group, so all six
					// maxima come from a single query; with no rows, maxima is null.
					var maxima = EntitiesContext.HubControls.GroupBy((HubControl c) => 1).Select((IGrouping<int, HubControl> Group) => new
					{
						MaxServerId = Group.Max((HubControl x) => x.ServerIdLast),
						MaxVolumeId = Group.Max((HubControl x) => x.VolumeIdLast),
						MaxFileId = Group.Max((HubControl x) => x.FileIdLast),
						MaxEncryptionId = Group.Max((HubControl x) => x.EncryptionIdLast),
						MaxExecId = Group.Max((HubControl x) => x.ExecIdLast),
						MaxCompletionId = Group.Max((HubControl x) => x.CompletionIdLast)
					}).FirstOrDefault();
					HubControl masterRange = new HubControl();
					masterRange.AlterDate = DateTime.UtcNow;
					masterRange.HubId = 0;
					masterRange.HubDBGuid = DBGuid;
					masterRange.Flags = 0;
					masterRange.IsActive = false;
					masterRange.IsGroupMaster = false;
					masterRange.IsHubMaster = false;
					masterRange.IsHub = false;
					masterRange.ServerId = 0;
					masterRange.ServerName = "MasterRange";
					masterRange.RuleSetInstanceIdNext = 1;
					// With no existing rows, every range starts at 1 except ServerIdNext, which
					// starts at 2.
					if (maxima == null)
					{
						masterRange.CompletionIdNext = 1L;
						masterRange.EncryptionIdNext = 1;
						masterRange.ExecIdNext = 1L;
						masterRange.FileIdNext = 1L;
						masterRange.ServerIdNext = 2;
						masterRange.VolumeIdNext = 1;
					}
					else
					{
						// Each next value is one past the highest "last" value of any hub; for
						// example, a maximum FileIdLast of 500 gives FileIdNext 501. Checked
						// throws if the value overflows.
						masterRange.CompletionIdNext = checked(maxima.MaxCompletionId + 1L);
						masterRange.EncryptionIdNext = checked(maxima.MaxEncryptionId + 1);
						masterRange.ExecIdNext = checked(maxima.MaxExecId + 1L);
						masterRange.FileIdNext = checked(maxima.MaxFileId + 1L);
						masterRange.ServerIdNext = checked(maxima.MaxServerId + 1);
						masterRange.VolumeIdNext = checked(maxima.MaxVolumeId + 1);
					}
					EntitiesContext.HubControls.Add(masterRange);
					await SaveChangesAsync(EntitiesContext);
				}
				// The local hub's row is added on every call. It is marked hub, hub master and
				// group master, but not active.
				HubControl hubControl = new HubControl();
				hubControl.AlterDate = DateTime.UtcNow;
				hubControl.HubId = _HubId;
				hubControl.HubDBGuid = DBGuid;
				hubControl.Flags = 0;
				hubControl.IsActive = false;
				hubControl.IsGroupMaster = true;
				hubControl.IsHubMaster = true;
				hubControl.IsHub = true;
				hubControl.ServerId = server.ServerId;
				hubControl.ServerName = server.ServerName;
				hubControl.RuleSetInstanceIdNext = 1;
				EntitiesContext.HubControls.Add(hubControl);
				await SaveChangesAsync(EntitiesContext);
			}
			catch (Exception ex)
			{
				// The exception goes to SPI_AssertErrAttach and is then rethrown unchanged, so,
				// unlike InitHubDBForServiceAsync, failures reach the caller.
				SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
				throw;
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(spiEnter);
			}
		}
	}
}
