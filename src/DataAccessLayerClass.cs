/*
 * Stores the results of a file-system scan in one SQLite database per partition and scan type, and
 * reads them back for folder browsing, paging and search. A single shared instance owns one
 * SQLiteConnection. CreateDataBase or getDataBaseConnection points it at a file, and later calls
 * work on that file until it is pointed elsewhere. Writes do not run at once: Insert and Delete
 * add SQL text to one queue, and updateFolderTable and InsertIntoFolderItem add to another. Each
 * queue runs as one transaction when it reaches _TransactionSize statements or is flushed on
 * request. Reads open the shared connection when needed and close it before returning, and most
 * methods log exceptions and return a default value instead of throwing.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using TORTEZA.FileSystemItems;
using System.Text;
using System.Collections.Generic;
using TORTEZA;
using log4net;

namespace StorageDAL
{
    /// <summary>
    /// Instances come only through Instance(), so every caller shares one connection, both queues
    /// and the batch size.
    /// </summary>
    public class DataAccessLayerClass
    {
        /// <summary>
        /// Set on the first call to Instance() and returned to every caller after that.
        /// </summary>
        private static DataAccessLayerClass DALInstance;
        /// <summary>
        /// The one connection every method uses. CreateDataBase and getDataBaseConnection each
        /// dispose it and replace it with a new one. Over its life it is opened and closed many
        /// times rather than held open.
        /// </summary>
        private SQLiteConnection _sqliteConnectionInstance;
        /// <summary>
        /// Appended after the partition and scan-type parts by GetDataBaseFileName.
        /// </summary>
        public const string DatabaseFileName = ".sqlite";
        /// <summary>
        /// Pending insert and delete statements, kept in the order they were queued. Only
        /// CreateDataBase creates this list, so Insert and Delete need that call first.
        /// commitTransaction runs the list and clears it.
        /// </summary>
        public  List<string> _lstInsertQuery;
        /// <summary>
        /// Pending folder-flag updates and FolderItem inserts. They are kept apart from
        /// _lstInsertQuery and run directly through Run_TransAction. Only CreateDataBase creates
        /// this list.
        /// </summary>
        public List<string> _lstUpdateQuery;
        /// <summary>
        /// Batch size for both queues. Each add is followed by an equality check, and a queue is
        /// cleared after it runs, so it never grows past this count. With 1000, the 1000th, 2000th
        /// and later multiples each trigger a run, and any remainder waits for an explicit flush.
        /// </summary>
        public int _TransactionSize=1000;
        /// <summary>
        /// Whether the database file already existed when CreateDataBase last checked.
        /// </summary>
        public bool m_isDataBaseExists;
        private object objLock=new object();
        /// <summary>
        /// Set by Stoptransaction and read between statements in Run_TransAction, which resets it
        /// to false when a batch starts.
        /// </summary>
        public bool blStoptransaction;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DataAccessLayerClass));
        #region Constructor
        /// <summary>
        /// Private so that instances come only from Instance().
        /// </summary>
        private DataAccessLayerClass()
        {
            DALInstance = null;
            _sqliteConnectionInstance = null;
        }

        /// <summary>
        /// Closes the shared connection when the instance is collected. Failures are only logged.
        /// </summary>
        ~DataAccessLayerClass()
        {
            try
            {
                if (null != _sqliteConnectionInstance)
                {
                    _sqliteConnectionInstance.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
        }

        #endregion
        #region Singelton Methods
        /// <summary>
        /// Returns the shared instance and creates it on the first call. Every later caller gets
        /// the same object.
        /// </summary>
        public static DataAccessLayerClass Instance()
        {
            if (null == DALInstance)
                DALInstance = new DataAccessLayerClass();
           return DALInstance;
        }
        #endregion

        /// <summary>
        /// Points the shared connection at the database for this partition and scan type, and
        /// creates the file and its schema when the file is missing. Returns true only when a new
        /// file was created. Both queues are replaced with empty lists, so any statement still
        /// waiting from an earlier database is dropped rather than written. The connection is left
        /// open on return.
        /// </summary>
        public bool CreateDataBase(PartitionId p_currentPartitionID, ScanType p_ScanType)
        {
            bool isCreated = false;
            string sDatabaseFilePath = GetDataBaseFileName(p_currentPartitionID, p_ScanType);
            // Checked before CreateFile, so the flag records whether the file existed before this
            // call.
            m_isDataBaseExists = File.Exists(sDatabaseFilePath);
            _lstInsertQuery = new List<string>();
            _lstUpdateQuery = new List<string>();
            // The earlier connection is disposed before the field is replaced.
            _sqliteConnectionInstance?.Dispose();
            _sqliteConnectionInstance = new SQLiteConnection(GetDatabaseConnectionString(sDatabaseFilePath));
            if (true != m_isDataBaseExists)
            {
                // The schema is built only on a fresh file. CreateDatabaseSchema uses plain CREATE
                // TABLE statements, which would fail on tables that already exist.
                SQLiteConnection.CreateFile(sDatabaseFilePath);
                CreateDatabaseSchema();
                isCreated = true;
            }
            // On the new-file path CreateDatabaseSchema has already opened the connection, so the
            // state is checked first to avoid a second Open.
            if (ConnectionState.Open != _sqliteConnectionInstance.State)
                _sqliteConnectionInstance.Open();
            return isCreated;
        }

        /// <summary>
        /// Points the shared connection at an existing database. It creates no file or schema and
        /// leaves both queues as they are. Errors are logged, not thrown, so a failed open shows up
        /// only in a later call.
        /// </summary>
        public void getDataBaseConnection(PartitionId p_currentPartitionID, ScanType p_ScanType)
        {
            try
            {
                string sDatabaseFilePath = GetDataBaseFileName(p_currentPartitionID, p_ScanType);
                _sqliteConnectionInstance?.Dispose();
                _sqliteConnectionInstance = new SQLiteConnection(GetDatabaseConnectionString(sDatabaseFilePath));
                if (ConnectionState.Open != _sqliteConnectionInstance.State)
                    _sqliteConnectionInstance.Open();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Turns a scanned object into SQL text and adds it to the insert queue. The type checks
        /// run in order. p_strCompleteId is used only for DataRunAttribute rows. When the queue
        /// reaches _TransactionSize, the whole queue runs and is cleared.
        /// </summary>
        public bool Insert(object instance, string p_strCompleteId)
        {
            string insertString = null;
            if (instance is PartitionInfo)
            {
                // Partition rows use the same queue as files and folders, so they are written only
                // when that batch runs.
                insertString = GetQueryForInsertPartitionInfoTable(instance as PartitionInfo);
            }
            else if (instance is SysFile)
            {
                // For a non-resident file, this call first queues one insert per data run through
                // nested Insert calls and then returns the SysFile statement. Those rows therefore
                // sit ahead of their file row in the queue, and a batch run can fall between them.
                insertString = GetQueryForInsertSysFileTable(instance as SysFile);
            }
            else if (instance is SysFolder)
            {
                insertString = GetQueryForInsertSysFolderTable(instance as SysFolder);
            }
            else if (instance is DataRunAttribute)
            {
                // p_strCompleteId links the run to its file row. GetQueryForInsertSysFileTable
                // passes the GUID it generated.
                insertString = GetQueryForInsertDataRunAttributeTable(instance as DataRunAttribute, p_strCompleteId);
            }
            
            _lstInsertQuery.Add(insertString);
            if (_lstInsertQuery.Count == _TransactionSize)
            {
                commitTransaction();
            }
            return false;
        }
        /// <summary>
        /// Queues a delete for a file or folder on the same queue as inserts, so inserts and
        /// deletes run in the order they were requested. Names lose their apostrophes just as they
        /// do in the insert builders, so the Name test compares against the stored text.
        /// </summary>
        public bool Delete(object instance, string p_strCompleteId)
        {
            string deleteString = null;
           if (instance is SysFile)
            {
                deleteString = GetQueryForDeleteSysFileTable(instance as SysFile);
            }
            else if (instance is SysFolder)
            {
                // Matches a folder by node number and stripped name. A folder named it's is
                // compared as its.
                deleteString = "DELETE from SysFolder where FolderNodeNumber = " + (instance as SysFolder).FolderID.FolderNodeNumber + " and Name = '" + (instance as SysFolder).Name?.Replace("'", "") + "'";
            }
           
            _lstInsertQuery.Add(deleteString);
            if (_lstInsertQuery.Count == _TransactionSize)
            {
                commitTransaction();
            }
            return false;
        }

        /// <summary>
        /// Runs every statement in p_objList inside one transaction on the shared connection.
        /// Returns true only when Commit is reached. A statement that fails with "database is
        /// locked" or "unable to open database file" returns false at once, without a commit. Any
        /// other failing statement is logged and skipped, and the rest still run, so a commit can
        /// hold a partial batch. The connection is closed afterwards in every case.
        /// </summary>
        private bool Run_TransAction(List<string> p_objList)
        {
            IDbConnection objConnection = null;
            IDbCommand objCommand = null;
            IDbTransaction objTransaction = null;

            bool isTransactionComplete = false;
             // A stop requested before this point is discarded. Only a Stoptransaction call made
             // during the loop ends the batch early.
             blStoptransaction = false;
            try
            {
                // This is the shared connection itself, so closing it in finally closes it for
                // every other caller too.
                objConnection = _sqliteConnectionInstance;

                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                objTransaction = objConnection.BeginTransaction();
                // One command object is reused, and only CommandText changes per statement.
                objCommand = objConnection.CreateCommand();
                for (int iIndex = 0; iIndex < p_objList.Count; iIndex++)
                {
                    try
                    {
                        // On a stop request the loop ends, but the statements already run are
                        // still committed below.
                        if (blStoptransaction)
                        {
                            break;
                        }
                        string queryString = p_objList[iIndex];
                        objCommand.CommandText = queryString;
                        objCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // This is an exact, case-sensitive match on the message text. Any other
                        // wording counts as an ordinary failed statement: it is logged and the loop
                        // continues.
                        if ((ex.Message.Equals("database is locked")) || (ex.Message.Equals("unable to open database file")))
                        {
                            // Leaves without Commit. finally then closes the connection with the
                            // transaction uncommitted, so nothing run in this batch is kept.
                            return isTransactionComplete;
                        }
                        Logger.Error(ex.StackTrace);
                        Logger.Error(ex.Message);
                    }
                }
                // Also reached when every statement failed, in which case nothing is changed.
                objTransaction.Commit();
               
                isTransactionComplete = true;
            }
            catch (Exception ex)
            {
                // Failures outside a single statement, such as opening the connection or
                // BeginTransaction, land here and leave the result false.
                if (ex.Message.Contains("unable to open database file") || ex.Message.Contains("database is locked"))
                {
                    isTransactionComplete = false;
                }
                else
                {
                    isTransactionComplete = false;
                }
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                // Disposal and close have their own try, so a failure here is only logged and does
                // not change the returned result.
                try
                {
                    if (null != objCommand)
                        objCommand.Dispose();
                
                    // Because the connection is closed here, the next read or batch has to reopen
                    // it.
                    if (null != objConnection)
                        if (ConnectionState.Open == objConnection.State)
                            objConnection.Close();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.StackTrace);
                    Logger.Error(ex.Message);
                }
            }
            return isTransactionComplete;
        }
        /// <summary>
        /// Asks a running Run_TransAction to stop after its current statement. It only has an
        /// effect while a batch is running, because each batch clears the flag when it starts.
        /// </summary>
        public void Stoptransaction()
        {
            blStoptransaction = true;
        }

       /// <summary>
       /// Runs every queued insert and delete as one transaction and empties the queue. The queue
       /// is cleared in finally whatever Run_TransAction returned, so a batch that stopped on a
       /// locked database is not retried. Callers call this directly to flush a remainder smaller
       /// than _TransactionSize.
       /// </summary>
       public void commitTransaction()
        {
            try
            {
                Run_TransAction(_lstInsertQuery);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }finally
            {
                _lstInsertQuery.Clear();
            }
        }
        /// <summary>
        /// Builds the path as the current directory, then Storage, then a file named from
        /// PartitionIdOrOffset, an underscore, the scan type's text and DatabaseFileName. The
        /// Storage folder is created when missing. For PartitionIdOrOffset 2048 the name starts
        /// with 2048_. The current directory is read on every call, so changing the working
        /// directory changes which database is used. On failure the error is logged and null is
        /// returned.
        /// </summary>
        private string GetDataBaseFileName(PartitionId p_CurrentPartitionId, ScanType p_ScanType)
        {
            string sDatabaseFilePath = null;
            

            try
            {
                string sCurrentPath = Directory.GetCurrentDirectory();
                string sStoragePath = sCurrentPath + Path.DirectorySeparatorChar + "Storage";
                if (!Directory.Exists(sStoragePath))
                    Directory.CreateDirectory(sStoragePath);
                sDatabaseFilePath = sStoragePath + Path.DirectorySeparatorChar + p_CurrentPartitionId.PartitionIdOrOffset + "_" + p_ScanType + DatabaseFileName;

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            return sDatabaseFilePath;
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each quote, so it's becomes
        /// it''s. Null becomes an empty string, so that column stores '' rather than NULL.
        /// </summary>
        private static string EscapeLiteral(object p_Value)
        {
            return null == p_Value ? string.Empty : p_Value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Wraps a column name in double quotes and doubles any double quote inside it. Name
        /// becomes "Name", and null becomes an empty quoted name.
        /// </summary>
        private static string QuoteIdentifier(string p_Name)
        {
            return "\"" + (p_Name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Maps the requested order to DESC or ASC, ignoring case and surrounding spaces, so " desc
        /// " gives DESC. Anything else, including null, gives an empty string, which leaves
        /// SQLite's default ascending order.
        /// </summary>
        private static string GetSortDirection(string p_SortOrder)
        {
            string strOrder = (p_SortOrder ?? string.Empty).Trim();
            if (strOrder.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                return "DESC";
            if (strOrder.Equals("ASC", StringComparison.OrdinalIgnoreCase))
                return "ASC";
            return string.Empty;
        }

        private string GetDatabaseConnectionString(string p_DataBaseFilePath)
        {
            return "Data Source=" + p_DataBaseFilePath + ";" + "Version=3;" + "New=false;" + "datetimeformat=CurrentCulture";
        }

        /// <summary>
        /// Creates the five tables and then the SysFile index on a new, empty database. The index
        /// comes last because it needs SysFile to exist. The method opens the connection itself. A
        /// failing statement stops the ones after it and is only logged.
        /// </summary>
        private bool CreateDatabaseSchema()
        {
            bool isTableCreated = false;
            try
            {
                string sCreateQueryPartitionInfo = GetQueryForCreatePartitionInfoTable();
                string sCreateQuerySysFile = GetQueryForCreateSysFileTable();
                string sCreateQuerySysFolder = GetQueryForCreateSysFolderTable();
                string sCreateQueryDataRunAttribute = GetQueryForCreateDataRunAttributeTable();
                string sCreateQueryFolderItem = GetQueryForCreateFolderItemTable();
                string sCreateQueryFileIndex = GetQueryForIndexFileTable();
                if (null != _sqliteConnectionInstance)
                {
                    _sqliteConnectionInstance.Open();
                    SQLiteCommand cmdCreatePartitionInfo = new SQLiteCommand(sCreateQueryPartitionInfo, _sqliteConnectionInstance);
                    cmdCreatePartitionInfo.ExecuteNonQuery();
                    SQLiteCommand cmdCreateSysFile = new SQLiteCommand(sCreateQuerySysFile, _sqliteConnectionInstance);
                    cmdCreateSysFile.ExecuteNonQuery();
                    SQLiteCommand cmdCreateSysFolder = new SQLiteCommand(sCreateQuerySysFolder, _sqliteConnectionInstance);
                    cmdCreateSysFolder.ExecuteNonQuery();
                    SQLiteCommand cmdCreateDataRunAttribute = new SQLiteCommand(sCreateQueryDataRunAttribute, _sqliteConnectionInstance);
                    cmdCreateDataRunAttribute.ExecuteNonQuery();
                    SQLiteCommand cmdCreateFolderItem = new SQLiteCommand(sCreateQueryFolderItem, _sqliteConnectionInstance);
                    cmdCreateFolderItem.ExecuteNonQuery();
                    SQLiteCommand cmdCreateFileIndex = new SQLiteCommand(sCreateQueryFileIndex, _sqliteConnectionInstance);
                    cmdCreateFileIndex.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            return isTableCreated;
        }
        private string GetQueryForIndexFileTable()
        {
            // Serves the folder listing, paging and count queries, which all filter SysFile on
            // ParentFolderNodeNumber.
            return "CREATE INDEX Index_ParentId ON SysFile (ParentFolderNodeNumber)";
        }
        /// <summary>
        /// The BootSector column has no declared type. The insert stores the boot sector there as
        /// Base64 text.
        /// </summary>
        private string GetQueryForCreatePartitionInfoTable()
        {
            //PartitionInfo
            return "CREATE TABLE PartitionInfo(BootSector,BytesPerCluster BIGINT,BytesPerSectors BIGINT,DeviceID TEXT,DeviceMediaType TEXT,DeviceModel TEXT,DeviceSize BIGINT,FileSystemType INT,FreeSpace BIGINT,Offset BIGINT,OffsetInSectors BIGINT,PartitionID BIGINT,ReaderId TEXT,PartitionLabel TEXT,PartitionLabelWMI TEXT,PartitionLetter TEXT,SectorsPerCluster BIGINT,TotalSpace BIGINT)";
        }

        /// <summary>
        /// Builds one PartitionInfo row. Text fields go through EscapeLiteral, numbers are written
        /// as their ToString text, and FileSystemType is written as its integer value. The boot
        /// sector bytes are Base64-encoded so they fit inside a quoted literal.
        /// </summary>
        private string GetQueryForInsertPartitionInfoTable(PartitionInfo partitionInfo)
        {
            string strBootSect = System.Convert.ToBase64String(partitionInfo.BootSector);
            return "INSERT INTO PartitionInfo VALUES('" + strBootSect + "'," + partitionInfo.BytesPerCluster + "," + partitionInfo.BytesPerSectors + ",'" + EscapeLiteral(partitionInfo.DeviceID) + "','" + EscapeLiteral(partitionInfo.DeviceMediaType) + "','" + EscapeLiteral(partitionInfo.DeviceModel) + "'," + partitionInfo.DeviceSize + "," + (int)partitionInfo.FileSystemType
                + "," + partitionInfo.FreeSpace + "," + partitionInfo.Offset + "," + partitionInfo.OffsetInSectors+ "," + partitionInfo.PartitionID.PartitionIdOrOffset + ",'" + EscapeLiteral(partitionInfo.PartitionID.ReaderId) + "','" + EscapeLiteral(partitionInfo.PartitionLabel) + "','" + EscapeLiteral(partitionInfo.PartitionLabelWMI) + "','" + EscapeLiteral(partitionInfo.PartitionLetter) + "'," + partitionInfo.SectorsPerCluster + "," + partitionInfo.TotalSpace + ")";
        }

        /// <summary>
        /// The insert names its columns, so a column added here must be added to both statements in
        /// GetQueryForInsertSysFileTable. CompleteId holds the GUID shared with the file's
        /// DataRunAttribute rows.
        /// </summary>
        private string GetQueryForCreateSysFileTable()
        {
            //SysFile
            //ActualSize,Attributes,Created,IsDeleted,FileNodeNumber,ParentFolderNodeNumber, PartitionID, ReaderID, FolderPath, IsDataResident, LastAccess, Modified, Name, DataRunAttributeStartIndex, ShortName, SizeOnDisk
            return "CREATE TABLE SysFile(ActualSize BIGINT,Attributes INT,Created DATETIME,IsDeleted BOOLEAN,FileNodeNumber BIGINT,ParentFolderNodeNumber BIGINT,PartitionID BIGINT,ReaderID TEXT,FolderPath TEXT,IsDataResident BOOLEAN,LastAccess DATETIME,Modified DATETIME,Name TEXT,DataRunAttributeStartIndex BIGINT,ShortName TEXT,SizeOnDisk BIGINT,ReaderStream BIGINT,CompleteId TEXT)";
        }


        /// <summary>
        /// Builds the SysFile row, and for a non-resident file queues the file's data runs first.
        /// Each call makes a new GUID and writes it to this row and to its runs, so
        /// getDataRunAttributesFromDataBase can find them later. Inserting the same file twice
        /// gives two rows with different ids.
        /// </summary>
        private string GetQueryForInsertSysFileTable(SysFile currentFile)
        {
            string strFolderPath = null;
            string strName = null;
            string strShortName = null;
            string strCompleteId = Guid.NewGuid().ToString();
            // Writes -1 back onto the caller's object when ReaderStream is null, so the row holds
            // -1.
            if(currentFile.ReaderStream==null)
            {
                currentFile.ReaderStream=-1;
            }
             // Apostrophes are removed from the path and names rather than escaped, so it's is
             // stored as its. Delete and every query that matches FolderPath compare against this
             // stripped text.
             if (null != currentFile.FolderPath)
             {
                strFolderPath=currentFile.FolderPath.Replace("'", "");
             }
            if (null != currentFile.Name)
            {
                strName=currentFile.Name.Replace("'", "");
            }
            if (null != currentFile.ShortName)
            {
                strShortName = currentFile.ShortName.Replace("'", "");
            }
            // Only a non-resident file whose VMReaderStream holds a List<DataRunAttribute> takes
            // this path. Any other file stores VMReaderStream's text in DataRunAttributeStartIndex
            // instead.
            if ((false == currentFile.IsDataResident) && (currentFile.VMReaderStream is List<DataRunAttribute>))
            {
                var dataRunAttributeList = currentFile.VMReaderStream as List<DataRunAttribute>;
                long prevDataRunIndex = -1;
                long nextDataRunIndex = -1;
                int lstCount = dataRunAttributeList.Count;
                // Links each run to its neighbours by their Index values, with -1 at both ends.
                // For runs with Index 10, 20 and 30, the (PreviousIndex, NextIndex) pairs become
                // (-1, 20), (10, 30) and (20, -1). The runs in the caller's list are changed in
                // place.
                for (int i = 0; i < lstCount; i++)
                {
                    if (i-1 >= 0)
                        prevDataRunIndex = dataRunAttributeList[i-1].Index;
                    else prevDataRunIndex = -1;
                      
                    if (i + 1 < lstCount)
                            nextDataRunIndex = dataRunAttributeList[i+1].Index;
                    else nextDataRunIndex = -1;

                     dataRunAttributeList[i].PreviousIndex = prevDataRunIndex;
                     dataRunAttributeList[i].NextIndex = nextDataRunIndex;
                        
                        // Each run is queued through Insert, which can run and clear the batch
                        // when it fills. A file's runs can therefore be split across transactions.
                        Insert(dataRunAttributeList[i], strCompleteId);

                }
                // SizeOnDisk is divided by 1024 and truncated by the int cast, so 5000 becomes 4.
                // DataRunAttributeStartIndex takes the first run's Index. Dates are written as
                // year-first text so that text comparison in the search queries follows time
                // order.
                return "INSERT INTO SysFile(ActualSize,Attributes,Created,IsDeleted,FileNodeNumber,ParentFolderNodeNumber,PartitionID,ReaderID,FolderPath,IsDataResident,LastAccess,Modified,Name,DataRunAttributeStartIndex,ShortName,SizeOnDisk,ReaderStream,CompleteId) VALUES(" + currentFile.ActualSize + "," + currentFile.Attributes + ",'" + currentFile.Created.ToString("yyyy-MM-dd HH:mm:ss") + "'," + ((currentFile.Deleted) ? 1 : 0) + "," + currentFile.FileID.FileNodeNumber + "," + currentFile.FileID.ParentFolderID.FolderNodeNumber + "," + currentFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset + ",'" + EscapeLiteral(currentFile.FileID.ParentFolderID.PartitionID.ReaderId) + "','" + strFolderPath + "'," + ((currentFile.IsDataResident) ? 1 : 0) + ",'" + currentFile.LastAccess.ToString("yyyy-MM-dd HH:mm:ss") + "','" + currentFile.Modified.ToString("yyyy-MM-dd HH:mm:ss") + "','" + strName + "','" + dataRunAttributeList[0].Index + "','" + strShortName + "'," + (int)(currentFile.SizeOnDisk/1024) + "," + currentFile.ReaderStream + ",'" + strCompleteId + "')";
            }
            // The same row for a resident file, or when VMReaderStream is not a run list. Here
            // DataRunAttributeStartIndex holds VMReaderStream's ToString text, escaped, or an
            // empty string when it is null.
            return "INSERT INTO SysFile(ActualSize,Attributes,Created,IsDeleted,FileNodeNumber,ParentFolderNodeNumber,PartitionID,ReaderID,FolderPath,IsDataResident,LastAccess,Modified,Name,DataRunAttributeStartIndex,ShortName,SizeOnDisk,ReaderStream,CompleteId) VALUES(" + currentFile.ActualSize + "," + currentFile.Attributes + ",'" + currentFile.Created.ToString("yyyy-MM-dd HH:mm:ss") + "'," + ((currentFile.Deleted) ? 1 : 0) + "," + currentFile.FileID.FileNodeNumber + "," + currentFile.FileID.ParentFolderID.FolderNodeNumber + "," + currentFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset + ",'" + EscapeLiteral(currentFile.FileID.ParentFolderID.PartitionID.ReaderId) + "','" + strFolderPath + "'," + ((currentFile.IsDataResident) ? 1 : 0) + ",'" + currentFile.LastAccess.ToString("yyyy-MM-dd HH:mm:ss") + "','" + currentFile.Modified.ToString("yyyy-MM-dd HH:mm:ss") + "','" + strName + "','" + EscapeLiteral(currentFile.VMReaderStream) + "','" + strShortName + "'," + (int)(currentFile.SizeOnDisk / 1024) + "," + currentFile.ReaderStream + ",'" + strCompleteId + "')";
        }

        /// <summary>
        /// Builds a SysFile delete keyed on node number and apostrophe-stripped name, matching how
        /// the insert stored the name. A null name gives '', which is also what the insert stores
        /// for a null name. Like the insert builder, it writes -1 into a null ReaderStream on the
        /// caller's object.
        /// </summary>
        private string GetQueryForDeleteSysFileTable(SysFile currentFile)
        {
            string strName = null;
            if (currentFile.ReaderStream == null)
            {
                currentFile.ReaderStream = -1;
            }
            if (null != currentFile.Name)
            {
                strName = currentFile.Name.Replace("'", "");
            }
            return "DELETE from SysFile where FileNodeNumber = " + currentFile.FileID.FileNodeNumber +
                   " and Name = '" + strName + "'";
        }

        /// <summary>
        /// IsContainsItem is written as 0 on insert and later set to 1 by updateFolderTable.
        /// </summary>
        private string GetQueryForCreateSysFolderTable()
        {
            //SysFolder
            //Attributes, Created, IsDeleted, FolderNodeNumber,  ParentFolderNodeNumber, PartitionID, ReaderID, FolderPath, LastAccess, Modified, Name, ShortName, IsContainsItem
            return "CREATE TABLE SysFolder(Attributes INT,Created DATETIME,IsDeleted BOOLEAN,FolderNodeNumber BIGINT,ParentFolderNodeNumber BIGINT,PartitionID BIGINT,ReaderID TEXT,FolderPath TEXT,LastAccess DATETIME,Modified  DATETIME,Name TEXT,ShortName TEXT,IsContainsItem BOOLEAN)";
        }

        /// <summary>
        /// Builds one SysFolder row with apostrophes stripped from the path and names.
        /// ParentFolderNodeNumber takes ParentFolderID's ToString text unquoted.
        /// </summary>
        private string GetQueryForInsertSysFolderTable(SysFolder currentFolder)
        {
            string strFolderPath = null;
            string strName = null;
            string strShortName = null;
            if (null != currentFolder.FolderPath)
            {
                strFolderPath=currentFolder.FolderPath.Replace("'", "");
            }
            if (null != currentFolder.Name)
            {
                strName = currentFolder.Name.Replace("'", "");
            }
            if (null != currentFolder.ShortName)
            {
                strShortName = currentFolder.ShortName.Replace("'", "");
            }
            return "INSERT INTO SysFolder(Attributes,Created,IsDeleted,FolderNodeNumber,ParentFolderNodeNumber,PartitionID,ReaderID,FolderPath,LastAccess,Modified,Name,ShortName,IsContainsItem) VALUES(" + currentFolder.Attributes + ",'" + currentFolder.Created.ToString("yyyy-MM-dd HH:mm:ss") + "'," + ((currentFolder.Deleted) ? 1 : 0) + "," + currentFolder.FolderID.FolderNodeNumber + "," + currentFolder.ParentFolderID + "," + currentFolder.FolderID.PartitionID.PartitionIdOrOffset + ",'" + EscapeLiteral(currentFolder.FolderID.PartitionID.ReaderId) + "','" + strFolderPath + "','" + currentFolder.LastAccess.ToString("yyyy-MM-dd HH:mm:ss") + "','" + currentFolder.Modified.ToString("yyyy-MM-dd HH:mm:ss") + "','" + strName + "','" + strShortName + "'," + (0) + ")";
        }

        /// <summary>
        /// StartIndex holds a run's Index, and PreviousIndex and NextIndex hold its neighbours'
        /// Index values, forming one chain per file. CompleteId ties the runs to their SysFile row.
        /// </summary>
        private string GetQueryForCreateDataRunAttributeTable()
        {
            return "CREATE TABLE DataRunAttribute(StartIndex BIGINT,LogicalVCNOffsetInCluster BIGINT,VCNOffset BIGINT,LogicalClusterLength BIGINT,ClusterLength BIGINT,PreviousIndex BIGINT,NextIndex BIGINT,OffsetRealtiveToPreviousOperation INT,CompleteId TEXT)";
        }

        /// <summary>
        /// One column of folder node numbers, filled by InsertIntoFolderItem and read back by
        /// getAllFolderItemContent.
        /// </summary>
        private string GetQueryForCreateFolderItemTable()
        {
            return "CREATE TABLE FolderItem(ContainsItem BIGINT)";
        }



        /// <summary>
        /// Builds one DataRunAttribute row. PreviousIndex and NextIndex must already be set, as
        /// GetQueryForInsertSysFileTable does before calling Insert.
        /// </summary>
        string GetQueryForInsertDataRunAttributeTable(DataRunAttribute dataRunAttribute, string p_strCompleteId)
        {
            return "INSERT INTO DataRunAttribute(StartIndex,LogicalVCNOffsetInCluster,VCNOffset,LogicalClusterLength,ClusterLength,PreviousIndex,NextIndex,OffsetRealtiveToPreviousOperation,CompleteId) VALUES(" + dataRunAttribute.Index + "," + dataRunAttribute.LogicalVCNOffsetInCluster + "," + dataRunAttribute.VCNOffset + "," + dataRunAttribute.LogicalClusterLength + "," + dataRunAttribute.ClusterLength + "," + dataRunAttribute.PreviousIndex + "," + (dataRunAttribute.NextIndex) + "," + dataRunAttribute.OffsetRealtiveToPreviousOperation + ",'" + p_strCompleteId + "')";
        }

        /// <summary>
        /// Reads all SysFile rows with this node number into a DataSet and then closes the shared
        /// connection. On failure the error is logged. The result is null if the DataSet was not
        /// yet created, and otherwise it is the DataSet as Fill left it.
        /// </summary>
        public DataSet getFileFromDataBase(FileID fileId)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection =_sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                // The node number is quoted, but SQLite converts the text to the BIGINT column's
                // integer affinity before comparing, so it still matches.
                StringBuilder sbQuery = new StringBuilder("select * from SysFile where FileNodeNumber = '" + fileId.FileNodeNumber + "'");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                // Closing here closes the connection for every caller, and the next call reopens
                // it.
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }


        /// <summary>
        /// Like the overload above, but FolderPath must also equal the given path, which is passed
        /// as a parameter. A null path is compared as an empty string. Stored paths have their
        /// apostrophes removed, so the path passed in must match that form.
        /// </summary>
        public DataSet getFileFromDataBase(FileID fileId , String FolderPath)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                StringBuilder sbQuery = new StringBuilder("select * from SysFile where FileNodeNumber = '" + fileId.FileNodeNumber + "' and FolderPath = @FolderPath");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                cmdSelect.Parameters.AddWithValue("@FolderPath", FolderPath ?? string.Empty);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }

        /// <summary>
        /// Reads the runs of one file by the CompleteId GUID written with its SysFile row. There is
        /// no ORDER BY, so the row order is not fixed; PreviousIndex and NextIndex give the chain.
        /// </summary>
        public DataSet getDataRunAttributesFromDataBase(string p_strCompleteId)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                StringBuilder sbQuery = new StringBuilder("select * from DataRunAttribute where CompleteId = @CompleteId");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                cmdSelect.Parameters.AddWithValue("@CompleteId", p_strCompleteId ?? string.Empty);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }

        /// <summary>
        /// Returns every SysFile row whose parent is this folder node number, whatever its path.
        /// </summary>
        public DataSet getFolderFilesFromDataBase(FolderID p_objFolderID)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                StringBuilder sbQuery = new StringBuilder("select * from SysFile where ParentFolderNodeNumber = '" + p_objFolderID.FolderNodeNumber + "'");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);

                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        /// <summary>
        /// Returns the files of this folder node only when a SysFolder row with that node number
        /// also has the given path.
        /// </summary>
        public DataSet getFolderFilesFromDataBase(FolderID p_objFolderID,String Path)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                // The subquery yields the node number or NULL. A comparison with NULL matches
                // nothing, so a wrong path gives an empty result.
                StringBuilder sbQuery = new StringBuilder("select * from SysFile where ParentFolderNodeNumber = (select FolderNodeNumber from SysFolder where FolderNodeNumber = " + p_objFolderID.FolderNodeNumber + " and FolderPath = @FolderPath )");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                cmdSelect.Parameters.AddWithValue("@FolderPath", Path ?? string.Empty);

                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }

        /// <summary>
        /// Counts the SysFile rows under a folder. count(CompleteId) skips NULLs, but every row
        /// inserted here gets a GUID, so all rows are counted. Returns 0 on failure.
        /// </summary>
        public int getItemCount(FolderID p_objFolderID)
        {

            int iItemCount = 0;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdCount = null;
           
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();

                StringBuilder sbQuery = new StringBuilder("select count(CompleteId) from SysFile where ParentFolderNodeNumber = '" + p_objFolderID.FolderNodeNumber + "'");
                cmdCount = new SQLiteCommand(sbQuery.ToString(), objConnection);
                iItemCount = Convert.ToInt32(cmdCount.ExecuteScalar());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdCount?.Dispose();
               
            }
            return iItemCount;
         }

        /// <summary>
        /// Returns one page of a folder's files. There is no ORDER BY, so the row order is whatever
        /// SQLite returns.
        /// </summary>
        public DataSet getPageOfFilesForFolder(int lowerPageBoundary, int rowsPerPage,
                                                 FolderID folderID)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();

                // LIMIT a,b skips a rows and returns up to b. lowerPageBoundary 40 with
                // rowsPerPage 20 gives rows 41 to 60.
                StringBuilder sbQuery = new StringBuilder("select * from SysFile where ParentFolderNodeNumber = '" + folderID.FolderNodeNumber + "' LIMIT " + lowerPageBoundary + "," + rowsPerPage);
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        /// <summary>
        /// The same page, sorted by the named column without regard to case. QuoteIdentifier wraps
        /// the column name, and GetSortDirection reduces the direction to ASC, DESC or nothing
        /// before either goes into the SQL.
        /// </summary>
        public DataSet getPageOfFilesForFolder(int lowerPageBoundary, int rowsPerPage,
                                                 FolderID folderID, String p_ColName , String p_SortOrder)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();

                // ORDER BY comes before LIMIT, so the page is cut from the sorted rows.
                StringBuilder sbQuery = new StringBuilder("select * from SysFile where ParentFolderNodeNumber = '" + folderID.FolderNodeNumber + "' ORDER BY " + QuoteIdentifier(p_ColName) + " COLLATE NOCASE " + GetSortDirection(p_SortOrder) + " LIMIT " + lowerPageBoundary + "," + rowsPerPage);
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        /// <summary>
        /// Reads every SysFolder row of the current database into one DataSet.
        /// </summary>
        public DataSet getAllFoldersFromDatabase()
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection =_sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();

                StringBuilder sbQuery = new StringBuilder("select * from SysFolder");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        /// <summary>
        /// Returns all of a folder's files with no paging, using the same query as
        /// getFolderFilesFromDataBase(FolderID).
        /// </summary>
        public DataSet getAllPageOfFilesForFolder(FolderID p_ObjFolderID)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();

                StringBuilder sbQuery = new StringBuilder("select * from SysFile where ParentFolderNodeNumber = '" + p_ObjFolderID.FolderNodeNumber + "'");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        /// <summary>
        /// Queues an update that marks a folder as holding items. -100 is a flush signal: its own
        /// update is queued first, then the whole queue runs. Callers send -100 once at the end to
        /// write any remainder smaller than _TransactionSize. If CreateDataBase has not run, the
        /// null queue throws and the error is only logged.
        /// </summary>
        public void updateFolderTable(long p_FolderID)
        {
            try
            {
               
                string updateString = "UPDATE SysFolder SET IsContainsItem = 1 where FolderNodeNumber = " + p_FolderID;
                _lstUpdateQuery.Add(updateString);
                if (_lstUpdateQuery.Count == _TransactionSize)
                {
                    // Clear follows the run whatever its result, so a batch that failed is
                    // dropped.
                    Run_TransAction(_lstUpdateQuery);
                    _lstUpdateQuery.Clear();
                }
                if (p_FolderID == -100)
                {
                    Run_TransAction(_lstUpdateQuery);
                    _lstUpdateQuery.Clear();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
        }
        /// <summary>
        /// Queues a FolderItem insert on the same queue as updateFolderTable, with the same size
        /// trigger and the same -100 flush signal. The statement for the -100 call runs too, so
        /// FolderItem receives a -100 row.
        /// </summary>
        public void InsertIntoFolderItem(long p_FolderID)
        {
            try
            {
                string insertString = "INSERT INTO FolderItem VALUES(" + p_FolderID + ")";
                _lstUpdateQuery.Add(insertString);
                if (_lstUpdateQuery.Count == _TransactionSize)
                {
                    Run_TransAction(_lstUpdateQuery);
                    _lstUpdateQuery.Clear();
                }
                if (p_FolderID == -100)
                {
                    Run_TransAction(_lstUpdateQuery);
                    _lstUpdateQuery.Clear();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
        }
        /// <summary>
        /// First repoints the shared connection at this partition's database, disposing the current
        /// one, then reads every FolderItem value. Later calls keep using that database.
        /// </summary>
        public DataSet getAllFolderItemContent(PartitionId p_currentPartitionID , ScanType p_ScanType)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            try
            {
                getDataBaseConnection(p_currentPartitionID, p_ScanType);
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();

                StringBuilder sbQuery = new StringBuilder("select ContainsItem from FolderItem");
                cmdSelect = new SQLiteCommand(sbQuery.ToString(), objConnection);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
       
      
        
       

        //Search
        #region Search Methods
        public DataSet getPageOfFilesForFolder(int lowerPageBoundary, int rowsPerPage, SearchReaderParams p_ObjSearch)
        {
            // Returns one page of search results from SysFile under the listed folders. The filter
            // type picks one of four queries: name only, or name plus a Created, LastAccess or
            // Modified range. Each range includes From and excludes To. The search text is trimmed
            // and passed as a parameter for a substring LIKE match.
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            string searchQuery=null;
            string strTextToSearch = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                // FoldersToSearch must be a List<object> of SysFolder items. It becomes the IN
                // list of their node numbers.
                String strFolders = getFoldersCommaSeperated((List<Object>)p_ObjSearch.FoldersToSearch);
                if (SearchFilterType.SearchByTitle == p_ObjSearch.FilterType)
                {
                    // Whitespace is removed at both ends. A null TextToSearch throws here, and the
                    // method logs the error and returns null.
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Name LIKE '%' || @TextToSearch || '%' LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                else if ( SearchFilterType.SearchByCreated == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                     // Both range ends are written as year-first text, matching how the dates were
                     // stored, so the text comparison follows time order. A To at midnight leaves
                     // out that whole day.
                     searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Created >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Created < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%' LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                else if (SearchFilterType.SearchByLastAccessed == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND LastAccess >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND LastAccess < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%' LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                else if (SearchFilterType.SearchByModified == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                     searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Modified >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Modified < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%' LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                // A filter type other than the four above leaves searchQuery null.
                cmdSelect = new SQLiteCommand(searchQuery, objConnection);
                cmdSelect.Parameters.AddWithValue("@TextToSearch", strTextToSearch ?? string.Empty);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }

        /// <summary>
        /// The same search as the overload above, but the results are sorted case-insensitively by
        /// a column before the page is cut, so paging follows the sorted order.
        /// </summary>
        public DataSet getPageOfFilesForFolder(int lowerPageBoundary , int rowsPerPage, SearchReaderParams p_ObjSearch, String p_strColName, String strOrder)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            string searchQuery = null;
            string strTextToSearch = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                String strFolders = getFoldersCommaSeperated((List<Object>)p_ObjSearch.FoldersToSearch);
                if (SearchFilterType.SearchByTitle == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Name LIKE '%' || @TextToSearch || '%' ORDER BY " + QuoteIdentifier(p_strColName) + " COLLATE NOCASE " + GetSortDirection(strOrder) + " LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                else if (SearchFilterType.SearchByCreated == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Created >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Created < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%' ORDER BY " + QuoteIdentifier(p_strColName) + " COLLATE NOCASE " + GetSortDirection(strOrder) + " LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                else if (SearchFilterType.SearchByLastAccessed == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND LastAccess >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND LastAccess < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%' ORDER BY " + QuoteIdentifier(p_strColName) + " COLLATE NOCASE " + GetSortDirection(strOrder) + " LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                else if (SearchFilterType.SearchByModified == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Modified >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Modified < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%' ORDER BY " + QuoteIdentifier(p_strColName) + " COLLATE NOCASE " + GetSortDirection(strOrder) + " LIMIT " + lowerPageBoundary + "," + rowsPerPage;
                }
                cmdSelect = new SQLiteCommand(searchQuery, objConnection);
                cmdSelect.Parameters.AddWithValue("@TextToSearch", strTextToSearch ?? string.Empty);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        /// <summary>
        /// Returns every match of the search with no paging. Its WHERE clauses match those in
        /// getItemCount(SearchReaderParams), so the count and this result agree.
        /// </summary>
        public DataSet getPageOfFilesForFolder(SearchReaderParams p_ObjSearch)
        {
            DataSet dsReturn = null;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdSelect = null;
            SQLiteDataAdapter sda = null;
            string searchQuery = null;
            string strTextToSearch = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                String strFolders= getFoldersCommaSeperated((List<Object>)p_ObjSearch.FoldersToSearch);
                if ( SearchFilterType.SearchByTitle == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                     searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Name LIKE '%' || @TextToSearch || '%'";
                }
                else if (SearchFilterType.SearchByCreated == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Created >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Created < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%'";
                }
                else if (SearchFilterType.SearchByLastAccessed == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND LastAccess >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND LastAccess < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%'";
                }
                else if (SearchFilterType.SearchByModified == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select * from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Modified >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Modified < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%'";
                }
                cmdSelect = new SQLiteCommand(searchQuery, objConnection);
                cmdSelect.Parameters.AddWithValue("@TextToSearch", strTextToSearch ?? string.Empty);
                sda = new SQLiteDataAdapter(cmdSelect);
                dsReturn = new DataSet();
                sda.Fill(dsReturn);

            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdSelect?.Dispose();
                sda?.Dispose();
            }
            return dsReturn;
        }
        
        /// <summary>
        /// Joins the node numbers of SysFolder items with commas, so folders 12, 34 and 56 give
        /// 12,34,56. Each element is cast to SysFolder; another type ends the loop, and the ids
        /// gathered before it are still returned. An empty list gives an empty string, and SQLite
        /// accepts the resulting empty IN list, which matches no row.
        /// </summary>
        private String getFoldersCommaSeperated(List<Object> list)
        {

            String strReturn = null;
            char[] charsToTrim = { ','};
            try
            {
                foreach (SysFolder fol in list)
                {
                    strReturn = strReturn + fol.FolderID.FolderNodeNumber.ToString() + ",";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            // TrimEnd drops the comma after the last id. A null result from an empty list becomes
            // an empty string first.
            return (strReturn ?? string.Empty).TrimEnd(charsToTrim);
        }

        /// <summary>
        /// Counts the rows the search would return, using the same four filters as the search
        /// overloads, so a pager can work out how many pages there are. Returns 0 on failure,
        /// including when TextToSearch is null.
        /// </summary>
        public int getItemCount(SearchReaderParams p_ObjSearch)
        {

            int iItemCount = 0;
            SQLiteConnection objConnection = null;
            SQLiteCommand cmdCount = null;
            string searchQuery = null;
            string strTextToSearch = null;
            try
            {
                objConnection = _sqliteConnectionInstance;
                if (ConnectionState.Open != objConnection.State)
                    objConnection.Open();
                String strFolders = getFoldersCommaSeperated((List<Object>)p_ObjSearch.FoldersToSearch);

                if (SearchFilterType.SearchByTitle == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select count(CompleteId) from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Name LIKE '%' || @TextToSearch || '%'";
                }
                else if (SearchFilterType.SearchByCreated == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select count(CompleteId) from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Created >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Created < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%'";
                }
                else if (SearchFilterType.SearchByLastAccessed == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select count(CompleteId) from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND LastAccess >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND LastAccess < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%'";
                }
                else if (SearchFilterType.SearchByModified == p_ObjSearch.FilterType)
                {
                    strTextToSearch = p_ObjSearch.TextToSearch.TrimStart().TrimEnd();
                    searchQuery = "select count(CompleteId) from SysFile where ParentFolderNodeNumber IN ( " + strFolders + " ) AND Modified >= '" + p_ObjSearch.From.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Modified < '" + p_ObjSearch.To.ToString("yyyy-MM-dd HH:mm:ss") + "' AND Name LIKE '%' || @TextToSearch || '%'";
                }
                    cmdCount = new SQLiteCommand(searchQuery, objConnection);
                cmdCount.Parameters.AddWithValue("@TextToSearch", strTextToSearch ?? string.Empty);
                iItemCount = Convert.ToInt32(cmdCount.ExecuteScalar());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
                Logger.Error(ex.Message);
            }
            finally
            {
                if (ConnectionState.Open == objConnection.State)
                    objConnection.Close();
                cmdCount?.Dispose();

            }
            return iItemCount;
        }


        #endregion
    }
}
