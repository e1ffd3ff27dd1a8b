/*
 * Stores and reads named control values in the SPI_Control table, and hands out sequence numbers
 * from that same table. It also runs a SQL script batch by batch and loads the database
 * configuration XML. Each value type maps onto one column of the row keyed by ItemName: int, long
 * and bool share BigIntValue, double uses FloatValue, DateTime uses DateValue, and a Guid is kept
 * as text in StringValue. Setters read the row tracked, create it when absent, stamp hub, UTC time
 * and user, then save; getters read untracked and return the caller's default when no row exists.
 * ControlNumIncrement uses BigIntValue as a counter, serialised by ControlNumIncrement_LockDB and
 * by a conditional UPDATE, and can reserve a block of numbers that the caller spends without
 * further database trips.
 */
using System;
using SPIStdBaseWLib;
using System.Data;
using SPIEntityHelperLib;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace MftDbLib
{
    public partial class MftDb
    {
        /// <summary>
        /// Upserts the integer into BigIntValue, the column the long and bool setters, the long
        /// getter and ControlNumIncrement also use. Setting an item that serves as a counter
        /// therefore moves where numbering continues: storing 100 makes the next
        /// ControlNumIncrement(ItemName) return 101. The row's other value columns are left
        /// untouched.
        /// </summary>
        public void ControlValueSet(string ItemName, int NewValue)
        {
            // Starts at 0 so the finally block has a value to pass to SPIExit even when SPIEnter
            // itself throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    // The query is tracked (no AsNoTracking), so property changes made below on an
                    // existing row are picked up by SaveChanges as an update.
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "ControlItem");

                    // No row carries this name yet: a new entity holding only ItemName is added,
                    // so SaveChanges inserts instead of updating. The value and audit fields below
                    // are filled in for both cases.
                    if (Item == null)
                    {
                        Item = new SPI_Control()
                        {
                            ItemName = ItemName,
                        };
                        EntitiesContext.SPI_Controls.Add(Item);
                    }

                    // Audit fields are rewritten on every save, for new and existing rows alike,
                    // and AlterDate is always taken as UTC.
                    Item.AlterHubId = HubId;
                    Item.BigIntValue = NewValue;
                    Item.AlterDate = DateTime.UtcNow;
                    Item.AlterUser = SPIBaseW.UserAndMachineNames;

                    SaveChanges(EntitiesContext);
                }
                // Reached only after SaveChanges returned, because an exception jumps straight to
                // the catch, so failed saves are never logged as saved.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} saved in the database as {1:n0}", ItemName, NewValue), true, true);
                }

            }
            catch (Exception exc)
            {
                // The exception is attached to the SPI error context and rethrown with a bare
                // throw, so the caller sees the original stack trace.
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                // Runs on success and on failure, pairing the SPIEnter call above.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);

            }
        }

        /// <summary>
        /// Stores the flag as 1 or 0 in BigIntValue. It reads back through
        /// ControlValueGet(ItemName, long default): true gives 1, false gives 0, and a missing row
        /// gives the default.
        /// </summary>
        public void ControlValueSet(string ItemName, bool NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "ControlItem");

                    if (Item == null)
                    {
                        Item = new SPI_Control()
                        {
                            ItemName = ItemName,
                        };
                        EntitiesContext.SPI_Controls.Add(Item);
                    }

                    Item.AlterHubId = HubId;
                    if (NewValue)
                    {
                        Item.BigIntValue = 1;
                    }
                    else
                    {
                        Item.BigIntValue = 0;
                    }
                    Item.AlterDate = DateTime.UtcNow;
                    Item.AlterUser = SPIBaseW.UserAndMachineNames;

                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    // bool does not implement IFormattable, so the n0 specifier is ignored and
                    // True or False is written.
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} saved in the database as {1:n0}", ItemName, NewValue), true, true);
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Returns BigIntValue for ItemName, or DefaultValue when no row has that name. A row that
        /// exists with a null BigIntValue gives 0, not DefaultValue, because Convert.ToInt64 maps a
        /// null object to 0.
        /// </summary>
        public long ControlValueGet(string ItemName, long DefaultValue)
        {
            long Result = 0;
            int RoutineIdx = 0;

            // Seeded with the default so the log line in finally reports a value even when the
            // read throws.
            Result = DefaultValue;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = ew.MFTEntities;
                    // AsNoTracking because the row is only read. FirstOrDefault yields null when
                    // the name is absent, which selects the default below.
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "DBValue");
                    if (Item == null)
                    {
                        Result = DefaultValue;
                    }
                    else
                    {
                        Result = Convert.ToInt64(Item.BigIntValue);
                    }
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                // Logging sits in finally, so it also runs when the query failed; Result then
                // still holds DefaultValue.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} returned as {1:n0}", ItemName, Result), true, true);
                }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);

            }
            return Result;
        }

        /// <summary>
        /// Same upsert as the int overload, but with a full 64-bit value. If the item is also used
        /// as a counter, a value at or above Int32.MaxValue minus the increment makes the next
        /// ControlNumIncrement restart from 1.
        /// </summary>
        public void ControlValueSet(string ItemName, long NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "ControlItem");

                    if (Item == null)
                    {
                        Item = new SPI_Control()
                        {
                            ItemName = ItemName,
                        };
                        EntitiesContext.SPI_Controls.Add(Item);
                    }

                    Item.AlterHubId = HubId;
                    Item.BigIntValue = NewValue;
                    Item.AlterDate = DateTime.UtcNow;
                    Item.AlterUser = SPIBaseW.UserAndMachineNames;

                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} saved in the database as {1:n0}", ItemName, NewValue), true, true);
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Reads FloatValue, which in this class only the double setter writes; a missing row
        /// returns DefaultValue.
        /// </summary>
        public double ControlValueGet(string ItemName, double DefaultValue)
        {
            double Result = 0;
            int RoutineIdx = 0;

            Result = DefaultValue;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "DBValue");
                    if (Item == null)
                    {
                        Result = DefaultValue;
                    }
                    else
                    {
                        Result = Convert.ToDouble(Item.FloatValue);
                    }
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} returned as {1}", ItemName, Result), true, true);
                }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);

            }
            return Result;
        }

        /// <summary>
        /// Upserts FloatValue only. BigIntValue, DateValue and StringValue of an existing row keep
        /// their contents, so one ItemName can carry several typed values at once.
        /// </summary>
        public void ControlValueSet(string ItemName, double NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "ControlItem");
                    
                    if (Item == null)
                    {
                        Item = new SPI_Control()
                        {
                            ItemName = ItemName,
                        };
                        EntitiesContext.SPI_Controls.Add(Item);
                    }

                    Item.AlterHubId = HubId;
                    Item.FloatValue = NewValue;
                    Item.AlterDate = DateTime.UtcNow;
                    Item.AlterUser = SPIBaseW.UserAndMachineNames;

                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} saved in the database as {1}", ItemName, NewValue), true, true);
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Reads DateValue back exactly as it was stored; when no row has the name, DefaultValue is
        /// returned.
        /// </summary>
        public DateTime ControlValueGet(string ItemName, DateTime DefaultValue)
        {
            DateTime Result = new DateTime();
            int RoutineIdx = 0;

            Result = DefaultValue;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "DBValue");
                    if (Item == null)
                    {
                        Result = DefaultValue;
                    }
                    else
                    {
                        Result = Convert.ToDateTime(Item.DateValue);
                    }
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} returned as {1}", ItemName, Result), true, true);
                }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);

            }
            return Result;
        }


        /// <summary>
        /// Projects only StringValue, so a missing row and a row with a null or empty StringValue
        /// both return DefaultValue. A non-empty value that is not a valid Guid makes the Guid
        /// constructor throw FormatException, which is attached and rethrown.
        /// </summary>
        public Guid ControlValueGet(string ItemName, Guid DefaultValue)
        {
            Guid Result = new Guid();
            int RoutineIdx = 0;

            Result = DefaultValue;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = ew.MFTEntities;
                    var StringValue = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).Select(i => i.StringValue).FirstOrDefault(),
                        "DBValue");
                    if (String.IsNullOrEmpty(StringValue))
                    {
                        Result = DefaultValue;
                    }
                    else
                    {
                        Result = new Guid(StringValue);
                    }
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} returned as {1}", ItemName, Result), true, true);
                }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);

            }
            return Result;
        }

        /// <summary>
        /// Stores NewValue unchanged in DateValue, unlike AlterDate, which always comes from
        /// DateTime.UtcNow. Whether the stored time is local or UTC is up to the caller.
        /// </summary>
        public void ControlValueSet(string ItemName, DateTime NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "ControlItem");
                    
                    if (Item == null)
                    {
                        Item = new SPI_Control()
                        {
                            ItemName = ItemName,
                        };
                        EntitiesContext.SPI_Controls.Add(Item);
                    }

                    Item.AlterHubId = HubId;
                    Item.DateValue = NewValue;
                    Item.AlterDate = DateTime.UtcNow;
                    Item.AlterUser = SPIBaseW.UserAndMachineNames;

                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} saved in the database as {1}", ItemName, NewValue), true, true);
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        public void ControlValueSet(string ItemName, Guid NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    var Item = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(),
                        "ControlItem");

                    if (Item == null)
                    {
                        Item = new SPI_Control()
                        {
                            ItemName = ItemName,
                        };
                        EntitiesContext.SPI_Controls.Add(Item);
                    }

                    Item.AlterHubId = HubId;
                    // Guid.ToString() gives the hyphenated 36-character form, which new
                    // Guid(string) in the Guid getter parses back to the same value.
                    Item.StringValue = NewValue.ToString();
                    Item.AlterDate = DateTime.UtcNow;
                    Item.AlterUser = SPIBaseW.UserAndMachineNames;

                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Item={0} saved in the database as {1}", ItemName, NewValue), true, true);
                }

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Runs a multi-statement script through ExecuteSqlCommandAsync one batch at a time, a
        /// batch being the text between lines that start with GO. Lines are trimmed, comment-only
        /// lines are dropped, trailing -- comments are cut, and the kept lines of a batch are
        /// joined with single spaces. A failing batch is attached to the error context but not
        /// rethrown, so later batches still run. Only failures outside the batch calls, such as a
        /// null SQLScript, reach the caller.
        /// </summary>
        private async Task ExecuteSQLScriptAsync(string SQLScript, MftEntities EntitiesContext)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

                // Tabs become spaces and the text is split on Environment.NewLine with empty
                // entries dropped, so each element is one physical line.
                string[] lines = SQLScript.Replace("\t", " ").Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string sqlToWork = "";
                foreach (string LineValue in lines)
                {
                    string TrimmedLine = LineValue.Trim();
                    if (TrimmedLine.StartsWith("/*")) continue;
                    if (TrimmedLine.StartsWith("--")) continue;
                    if (TrimmedLine.Length == 0) continue;
                    // Position 0 cannot occur here because such lines were skipped above, so a
                    // value above 0 means code followed by a comment, and the comment part is cut
                    // off. Example: 'SELECT 1 -- test' keeps 'SELECT 1 '.
                    int CommentPos = TrimmedLine.IndexOf("--");
                    if (CommentPos > 0)
                    {
                        TrimmedLine = TrimmedLine.Substring(0, CommentPos);
                    }
                    // A GO line ends the current batch: the accumulated text is sent and the
                    // buffer cleared, and consecutive GO lines send nothing because the buffer is
                    // empty. For the lines 'CREATE TABLE T (A int)', 'GO', 'SELECT 1', the batch '
                    // CREATE TABLE T (A int)' runs at the GO and ' SELECT 1' runs after the loop.
                    if (TrimmedLine.StartsWith("GO"))
                    {
                        if (sqlToWork.Length > 0)
                        {
                            try
                            {
                                await ExecuteSqlCommandAsync(EntitiesContext, sqlToWork);
                            }
                            catch (Exception exc)
                            {
                                // Attached and swallowed: the buffer is still cleared below and
                                // parsing continues with the next batch.
                                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                            }
                            sqlToWork = "";
                        }
                    }
                    else
                    {
                        // Each kept line is prefixed with a space, so consecutive lines never run
                        // together into one token.
                        sqlToWork = sqlToWork + " " + TrimmedLine;
                    }
                }
                // Sends whatever followed the last GO line, or the whole script when it had none.
                if (!String.IsNullOrEmpty(sqlToWork))
                {
                    try
                    {
                        await ExecuteSqlCommandAsync(EntitiesContext, sqlToWork);
                    }
                    catch (Exception exc)
                    {
                        SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                    }
                    sqlToWork = "";
                }
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Draws a number and reports it through LastNumAllocated. EndOfRange is passed as 0, so
        /// the reserved-block shortcut never applies and every call goes to the database.
        /// </summary>
        public long ControlNumIncrement(string ItemName, int Increment, bool Mod11, ref long LastNumAllocated)
        {
            long EndOfRangeNotUsed = 0;

            return ControlNumIncrement(ItemName, Increment, Mod11, ref LastNumAllocated, ref EndOfRangeNotUsed);
        }

        /// <summary>
        /// Passes zeroed locals for LastNumAllocated and EndOfRange, so each call reads and updates
        /// the database and returns only the first number of any block it reserves.
        /// </summary>
        public long ControlNumIncrement(string ItemName, int Increment, bool Mod11)
        {
            long LastNumAllocatedNotUsed = 0;
            long EndOfRangeNotUsed = 0;

            return ControlNumIncrement(ItemName, Increment, Mod11, ref LastNumAllocatedNotUsed, ref EndOfRangeNotUsed);
        }

        public long ControlNumIncrement(string ItemName, int Increment)
        {
            long LastNumAllocatedNotUsed = 0;
            long EndOfRangeNotUsed = 0;

            return ControlNumIncrement(ItemName, Increment, false, ref LastNumAllocatedNotUsed, ref EndOfRangeNotUsed);
        }

        /// <summary>
        /// Default draw of one number without a check digit: a stored 41 returns 42 and stores 42.
        /// </summary>
        public long ControlNumIncrement(string ItemName)
        {
            long LastNumAllocatedNotUsed = 0;
            long EndOfRangeNotUsed = 0;

            return ControlNumIncrement(ItemName, 1, false, ref LastNumAllocatedNotUsed, ref EndOfRangeNotUsed);
        }

        /// <summary>
        /// Returns the next number for ItemName from BigIntValue. When Increment is above 1, it
        /// reserves the block Result..EndOfRange by storing EndOfRange as the new counter value. A
        /// caller that keeps LastNumAllocated and EndOfRange between calls gets later numbers from
        /// memory until the block runs out. Example without Mod11: stored 100 with Increment 5
        /// gives Result 101 and EndOfRange 105, and 105 is stored. Calling again with 101 and 105
        /// returns 102 without touching the database.
        /// </summary>
        public long ControlNumIncrement(string ItemName, int Increment, bool Mod11, ref long LastNumAllocated, ref long EndOfRange)
        {
            long Result = 0;

            int RoutineIdx = 0;
            bool DoExit = false;

            Result = 0;

            try
            {
                // Held for the whole call, including the in-memory shortcut, and released in
                // finally; other callers waiting on ControlNumIncrement_LockDB block here until
                // then.
                ControlNumIncrement_LockDB.WaitOne();

                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlNumIncrement");

                // Both values 0 means the caller holds no reserved block; with a block, the next
                // candidate is derived from the last number handed out.
                if (LastNumAllocated != 0 && EndOfRange != 0)
                {
                    if (Mod11)
                    {
                        // EndOfRange is counted in plain integers, so a Mod11 block holds fewer
                        // numbers than Increment. Result 19 with Increment 20 gives EndOfRange 38,
                        // and the shortcut then yields 27 and 35 before 43 falls outside and the
                        // database is read again.
                        Result = CheckDigitMod11Next(LastNumAllocated);
                    }
                    else
                    {
                        Result = LastNumAllocated + 1;
                    }
                    //If there is already sufficient numbers in the reserve range, set result and skip database incrementation
                    if (Result <= EndOfRange)
                    {
                        // The candidate lies inside the reserved block, so the loop is skipped and
                        // no database access happens; Result is copied to LastNumAllocated in
                        // finally.
                        DoExit = true;
                    }
                }

                // If in this loop more than once then optimistic concurrency issue detected
                while (DoExit == false)
                {
                    // Each pass opens a fresh context, so a retry after a lost UPDATE reads the
                    // row's current value rather than a cached one.
                    using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = ew.MFTEntities;
                        var Control = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SPI_Controls.Where(w => w.ItemName == ItemName).FirstOrDefault(),
                            "ControlItem");

                        long? PriorValue;

                        // First use of the name: the row starts at 0 and is inserted with
                        // SaveChanges. The first number is therefore 1 without Mod11, or 19 with
                        // it, because CheckDigitMod11Next(0) tries base 1, whose check digit is 9.
                        if (Control == null)
                        {
                            Control = new SPI_Control()
                            {
                                ItemName = ItemName,
                                BigIntValue = 0,
                                AlterUser = "",
                                ItemDescription = "",
                                StringValue = ""
                            };
                            EntitiesContext.SPI_Controls.Add(Control);
                            // Same wrap-around check as for an existing row; with BigIntValue just
                            // set to 0, it only fires when Increment is at least Int32.MaxValue.
                            if ((Control.BigIntValue ?? 0) >= Int32.MaxValue - Increment) Control.BigIntValue = 1;
                            if (Mod11)
                            {
                                Control.BigIntValue = CheckDigitMod11Next(Convert.ToInt32(Control.BigIntValue));
                            }
                            else
                            {
                                Control.BigIntValue++;
                            }
                            Result = Convert.ToInt32(Control.BigIntValue);
                            // Without Mod11, Increment n reserves n consecutive numbers: Result 1
                            // with Increment 5 gives EndOfRange 5, and 5 is stored.
                            EndOfRange = Result + Increment - 1;
                            // An Increment of 0 or less would put EndOfRange below Result, so it
                            // is clamped to keep at least the returned number. Example: Increment
                            // 0 on Result 101 gives 100, which is raised to 101.
                            if (EndOfRange < Result) EndOfRange = Result;
                            Control.BigIntValue = EndOfRange; // Note that the control is set to the end of the range
                            Control.AlterDate = DateTime.UtcNow;
                            Control.AlterUser = SPIBaseW.UserAndMachineNames;

                            SaveChanges(EntitiesContext);
                            break;
                        }
                        else
                        {
                            // PriorValue is the value this read saw, with null read as 0. The
                            // UPDATE below succeeds only if the row still holds it.
                            Control.BigIntValue = Control.BigIntValue ?? 0;
                            PriorValue = Control.BigIntValue;
                            // Wrap-around near the top of the int range. With Increment 10, a
                            // stored 2147483640 is at or above 2147483637, so it becomes 1, the
                            // draw returns 2, and 11 is stored.
                            if ((Control.BigIntValue ?? 0) >= Int32.MaxValue - Increment) Control.BigIntValue = 1;
                            if (Mod11)
                            {
                                Control.BigIntValue = CheckDigitMod11Next(Convert.ToInt32(Control.BigIntValue));
                            }
                            else
                            {
                                Control.BigIntValue++;
                            }
                            // Result is taken after the increment and before BigIntValue is
                            // overwritten with EndOfRange below.
                            Result = Convert.ToInt32(Control.BigIntValue);
                            EndOfRange = Result + Increment - 1;
                            if (EndOfRange < Result) EndOfRange = Result;
                            Control.BigIntValue = EndOfRange; //Note that the control is set to the end of the range
                            Control.AlterDate = DateTime.UtcNow;
                            Control.AlterUser = SPIBaseW.UserAndMachineNames;

                            //Optimistic currency is used here to prevent number clashes through the Update statement failing under certain conditions 
                            if (ExecuteSqlCommand(EntitiesContext, "Update SPI_Control Set BigIntValue=@P0, AlterDate=@P1, AlterUser=@P2 " +
                                "Where ItemName=@P3 and ISNULL(BigIntValue, 0)=@P4 ", Control.BigIntValue, Control.AlterDate, Control.AlterUser, 
                                ItemName, PriorValue) > 0)
                            {
                                // A row count of 0 means the stored value no longer equals
                                // PriorValue because another writer drew numbers in between.
                                // DoExit then stays false, and the loop re-reads the row and
                                // recomputes Result and EndOfRange. On this path the tracked
                                // Control changes are not passed to SaveChanges; the UPDATE alone
                                // writes them.
                                DoExit = true;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                // In finally, so LastNumAllocated receives Result on every exit, including the
                // shortcut; after an exception it holds whatever Result had reached.
                LastNumAllocated = Result;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Returning ItemName={0}, NextNum={1:n0}, EndOfRange={2:n0}", ItemName, LastNumAllocated, EndOfRange), true, true);
                }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                // Released last, after the output parameters and the log line are final.
                ControlNumIncrement_LockDB.ReleaseMutex();
            }
            return Result;
        }

        /// <summary>
        /// Takes a number whose last digit is a check digit and drops that digit. It then tries
        /// successive base numbers until CheckDigitMod11 accepts one, and returns that base with
        /// its check digit. Example: 1236 gives base 123, and base 124 yields 1244. Bases whose
        /// check digit would be 10 or 11 come back as 0 and are skipped by the loop.
        /// </summary>
        private long CheckDigitMod11Next(long WithCheckDigit)
        {

            long Result = 0;
            // Integer division by 10 removes the check digit; inputs 0 and 5 both start from base
            // 0 and give 19.
            long NextWithoutCheckDigit = WithCheckDigit / 10;

            do
            {
                NextWithoutCheckDigit++;
                Result = CheckDigitMod11(NextWithoutCheckDigit);
            } while (Result <= 0);
            return Result;
        }

        /// <summary>
        /// Appends a modulus-11 check digit. Digits are weighted 2, 3 and so on up to 9 from the
        /// right, with the weights restarting at 2 after 9, and the check digit is 11 minus the
        /// weighted sum mod 11. Example: 123 gives 3*2 + 2*3 + 1*4 = 16, 16 mod 11 = 5, check digit
        /// 6, result 1236. When the digit would be 10 or 11 (sum mod 11 equal to 1 or 0), it
        /// returns 0 to mark the base as unusable.
        /// </summary>
        private long CheckDigitMod11(long WithoutCheckDigit)
        {
            long Result = 0;

            int Idx = 0;
            long CalcDigit = 0;
            long TempResult = 0;
            long ArtNumberLocal = 0;
            long Digit = 0;

            ArtNumberLocal = WithoutCheckDigit;
            Idx = 2;
            TempResult = 0;
            // The loop ends once every digit is consumed; an input of 0 skips it, giving sum 0 and
            // digit 11, so 0 returns 0.
            while (ArtNumberLocal != 0)
            {
                // Get the right most digit 
                Digit = (ArtNumberLocal % 10);
                TempResult = TempResult + (Digit * Idx);
                Idx++;
                // Weights cycle through 2 to 9, so the ninth digit from the right gets weight 2
                // again.
                if (Idx > 9) Idx = 2;
                ArtNumberLocal = ArtNumberLocal / 10;
            }

            CalcDigit = (11 - (TempResult % 11));
            if (CalcDigit > 9)
            {
                Result = 0;
            }
            else
            {
                Result = (WithoutCheckDigit * 10) + CalcDigit;
            }

            return Result;
        }

        /// <summary>
        /// Loads the XML configuration at MftDBConfigPath into the MftDBDataSet typed DataSet and
        /// fills defaults for optional columns the file leaves empty.
        /// </summary>
        private void LoadMFTDbConfig()
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadMFTDbConfig");

                // Runs first, so the shared data folder exists even when no configuration file is
                // present yet.
                SPIBaseSource.cSPI.SharedDataFolderForProductVersionCreate();

                if (MftDBDataSet == null)
                {
                    MftDBDataSet = new MftDBConfig();
                }

                // A missing file is not an error: the method returns with the data set left as it
                // was, which on a first call is the empty one created above, since clearing
                // happens only after this check.
                if (!File.Exists(MftDBConfigPath))
                {
                    return;
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Reading database configuration from {MftDBConfigPath}", true, true);
                }

                // Constraints are off while clearing and reading, so rows can load before their
                // null columns receive defaults. Turning them back on afterwards validates the
                // finished data and throws ConstraintException if a rule is still broken.
                MftDBDataSet.EnforceConstraints = false;
                // Drops rows from an earlier load so that ReadXml does not add to them.
                MftDBDataSet.Clear();

                MftDBDataSet.ReadXml(MftDBConfigPath, XmlReadMode.Auto);

                foreach (MftDBConfig.DBConfigRow Item in MftDBDataSet.DBConfig.Rows)
                {
                    // Null columns get defaults: SqlOnlyForHub true, Flags 0, HubName empty and
                    // HubId 0.
                    if (Item.IsSqlOnlyForHubNull())
                    {
                        Item.SqlOnlyForHub = true;
                    }
                    if (Item.IsFlagsNull())
                    {
                        Item.Flags = 0;
                    }
                    if (Item.IsHubNameNull())
                    {
                        Item.HubName = "";
                    }
                    if (Item.IsHubIdNull())
                    {
                        Item.HubId = 0;
                    }
                }

                // Marks the loaded rows and the defaults just filled in as unchanged, so the data
                // set reports no pending edits after loading.
                MftDBDataSet.AcceptChanges();
                MftDBDataSet.EnforceConstraints = true;

            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);

            }

        }
    }
}
