using System;
using System.Collections.Generic;
using System.Linq;
using Vector.CANalyzer.Database;
using Vector.CANalyzer;
using Vector.COMdbLib;


namespace Vector.CANalyzer.DatabaseUtils
{
    /// <summary>
    /// Keeps one COMdbLib manager per instance and caches, per opened database file, its network
    /// under the file's name and its application-channel mapping.
    /// </summary>
    public sealed class DBLibManager : IDBLibManager, IDisposable
    {
        #region private member fields

        private readonly Vector.CANalyzer.Database.IDatabase mDBInterface;
        private readonly IDBManager mDBManager;
        private Dictionary<string, IDBNetwork> mNetworkNames;
        private Dictionary<IDBNetwork, AppChannelMapping> mAppChannelMappings;

        /// <summary>
        /// Counts database files opened through mDBManager. Every open increments it and every
        /// close decrements it.
        /// </summary>
        private int databasesOpen;
        private bool disposed;

        #endregion

        public DBLibManager(Vector.CANalyzer.Database.IDatabase dbInterface)
            : this(dbInterface, false)
        {
        }

        internal DBLibManager(Vector.CANalyzer.Database.IDatabase dbInterface, bool isMaster)
        {
            disposed = false;
            databasesOpen = 0;

            mDBManager = COMdbLibModule.CreateDBManagerEx(isMaster);

            mNetworkNames = new Dictionary<string, IDBNetwork>();
            mAppChannelMappings = new Dictionary<IDBNetwork, AppChannelMapping>();

            mDBInterface = dbInterface;
            // Registration is undone in Dispose, or below when construction fails; the interface holds
            // this instance until then.
            mDBInterface.AddDBLibManager(this);

            // Construction opens all database files at once, so it can throw DatabaseException.
            // No caller can dispose an instance whose construction failed, so it disposes itself.
            try
            {
                ReopenDatabases();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Release all managed resources
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // Databases are closed while the manager still exists; Delete comes after because
                // closing goes through mDBManager.
                DoCloseDatabases();
                mDBInterface.RemoveDBLibManager(this);
                mDBManager.Delete();
                // Set only after DoCloseDatabases has run, because that method reads the Databases
                // property, which throws ObjectDisposedException once this flag is true.
                disposed = true;

                GC.SuppressFinalize(this);
            }

        }

        ~DBLibManager()
        {
        }

        #region IDBLibManager implementation

        /// <summary>
        /// Close a database
        /// </summary>
        /// <param name="networkName">The name of the network, or null if all shall be closed</param>
        public void CloseDatabase(string networkName)
        {
            // A null name closes every database and clears both caches.
            if (networkName == null)
            {
                DoCloseDatabases();
            }
            else
            {
                DoCloseDatabase(networkName);
            }
        }

        /// <summary>
        /// Reopen the database after a change
        /// </summary>
        public void ReopenAllDatabases()
        {

            ReopenDatabases();
        }

        /// <summary>
        /// Get the name of the network
        /// </summary>
        /// <param name="network">The network</param>
        /// <returns>The network name</returns>
        public string GetNetworkName(IDBNetwork network)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("DBLibManager");
            }

            // Reverse lookup through the cached names is linear in the number of open database
            // files. The cached key is the database file's name, which is preferred to
            // network.Name. With a null network and no match, the result is "".
            string name = null;
            foreach (var item in mNetworkNames)
            {
                if (item.Value == network)
                {
                    name = item.Key;
                    break;
                }
            }

            if (null == name && network != null)
            {
                return network.Name;
            }
            else if (name == null)
            {
                return "";
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// Get a network by its name
        /// </summary>
        /// <param name="networkName">The name of the network</param>
        /// <returns>The network</returns>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IDBNetwork GetNetwork(string networkName)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("DBLibManager");
            }

            // Dictionary.ContainsKey throws ArgumentNullException on a null key, so networkName
            // must not be null.
            if (mNetworkNames.ContainsKey(networkName))
            {
                return mNetworkNames[networkName];
            }

            return null;
        }

        /// <summary>
        /// Get the application channel mapping for the network
        /// </summary>
        /// <param name="network">The network</param>
        /// <returns>The mapping</returns>
        public AppChannelMapping GetAppChannelMapping(IDBNetwork network)
        {
           
                // No disposed check here. An unknown or null network gets a new default mapping,
                // so callers never receive null.
                if (network != null && mAppChannelMappings.ContainsKey(network))
                {
                    return mAppChannelMappings[network];
                }

                return new AppChannelMapping();
        }

        /// <summary>
        /// Get the application channel mapping for the network
        /// </summary>
        /// <param name="networkName">The network name</param>
        /// <returns>The mapping</returns>
        public AppChannelMapping GetAppChannelMapping(string networkName)
        {

                IDBNetwork net = GetNetwork(networkName);

                return GetAppChannelMapping(net);
        }

        /// <summary>
        /// The list of networks
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IDBNetworkSet Networks
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("DBLibManager");
                }
                return mDBManager.DBNetworks;
            }
        }

        /// <summary>
        /// The list of databases
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IDatabaseSet Databases
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("DBLibManager");
                }

                return mDBManager.Databases;
            }
        }

        /// <summary>
        /// List of all nodes on all networks
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<INode> Nodes
        {
            // This is an iterator, so the disposed check and the walk over the networks run on the
            // first MoveNext, not when the property is read.
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("DBLibManager");
                }

                foreach (IDBNetwork net in mDBManager.DBNetworks)
                {
                    foreach (INode n in net.Nodes)
                    {
                        yield return n;
                    }
                }
            }
        }

        /// <summary>
        /// List of all frames / PDUs on all networks
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<IFrameOrPDU> FrameOrPDUs
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("DBLibManager");
                }

                foreach (IDBNetwork net in mDBManager.DBNetworks)
                {
                    foreach (IFrameOrPDU fr in net.FrameOrPDUs)
                    {
                        yield return fr;
                    }
                }
            }
        }

        /// <summary>
        /// The list of environment variables
        /// </summary>
        public IEnvVarSet EnvVars
        {
            get 
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("DBLibManager");
                }

                return mDBManager.EnvVars; 
            }
        }

        /// <summary>
        /// List of all attribute definitions in all networks
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<Vector.COMdbLib.IAttributeDefinition> AttributeDefinitions
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("DBLibManager");
                }

                foreach (IDBNetwork networkItem in mDBManager.DBNetworks)
                {
                    foreach (Vector.COMdbLib.IAttributeDefinition attrDef in networkItem.Attributes.AllAttributeDefinitions)
                    {
                        yield return attrDef;
                    }
                }
            }
        }

        /// <summary>
        /// List of all networks that are a CAN bus
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<ICANBus> GetAllCANBuses()
        {
            // Networks is read lazily here as well, so ObjectDisposedException surfaces during
            // enumeration, not at the call.
            foreach (IDBNetwork network in Networks)
            {
                if (network is ICANBus)
                {
                    yield return network as ICANBus;
                }
            }
        }

        /// <summary>
        /// List of all networks that are a LIN bus
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<ILINBus> GetAllLINBuses()
        {
            foreach (IDBNetwork network in Networks)
            {
                if (network is ILINBus)
                {
                    yield return network as ILINBus;
                }
            }
        }

        /// <summary>
        /// List of all networks that are a FlexRay cluster
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<IFlexRayCluster> GetAllFlexRayClusters()
        {
            foreach (IDBNetwork network in Networks)
            {
                if (network is IFlexRayCluster)
                {
                    yield return network as IFlexRayCluster;
                }
            }
        }

        /// <summary>
        /// List of all networks that are mapped to an application channel. If multiple database files exist in the network, 
        /// the networks mapped to the channel on the same database file are the returned.
        /// </summary>
        /// <param name="appChannel">The application channel</param>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<IDBNetwork> GetAllNetworksForAppChannel(ApplicationChannel appChannel)
        {
            foreach (IDBNetwork network in Networks)
            {
                
                if (GetAppChannelMapping(network).MatchesAppChannel(appChannel))
                {
                    yield return network;
                }
            }
        }

        /// <summary>
        /// List of all networks that are mapped to an application channel. 
        /// </summary>
        /// <param name="appChannel">The application channel</param>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<IDBNetwork> GetAllNetworks(ApplicationChannel appChannel)
        {
            foreach (IDBNetwork network in Networks)
            {
                AppChannelMapping mapping = GetAppChannelMapping(network);
                
                // Unlike GetAllNetworksForAppChannel, the mapping's bus type must also equal the
                // channel's bus type.
                if (mapping.BusType == appChannel.BusType && mapping.MatchesAppChannel(appChannel))
                {
                    yield return network;
                }
            }
        }

        /// <summary>
        /// Gets the LIN bus that is on a channel.
        /// </summary>
        /// <param name="channelNumber">the channel</param>
        /// <returns>the found network</returns>
        public ILINBus GetLINNetworkForChannel(UInt16 channelNumber)
        {
            // Returns the first LIN bus mapped to the channel, or null if there is none.
            foreach (IDBNetwork network in GetAllNetworksForAppChannel(new ApplicationChannel(channelNumber, BusType.BUS_TYPE_LIN)))
            {
                if (network is ILINBus)
                {
                    return network as ILINBus;
                }
            }

            return null;
        }

        /// <summary>
        /// List of all networks that are a FlexRay cluster and that are mapped to the channel
        /// </summary>
        /// <param name="channelNumber">the number of the FlexRay channel</param>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<IFlexRayCluster> GetAllFlexRayClustersForChannel(UInt16 channelNumber)
        {
            IEnumerable<IDBNetwork> clusterList;
            // Channel 0, UInt16.MaxValue and anything above BusChannelsMax.MaxChannelNo give an
            // empty sequence, without asking any mapping.
            if ((channelNumber == UInt16.MaxValue)
            || (channelNumber == 0)
            || (channelNumber > BusChannelsMax.MaxChannelNo))
            {
                clusterList = new List<IDBNetwork>();
            }
            else
            {
                clusterList = GetAllNetworksForAppChannel(new ApplicationChannel(channelNumber, BusType.BUS_TYPE_FLEXRAY));
            }

            foreach (IDBNetwork network in clusterList)
            {
                if (network is IFlexRayCluster)
                {
                    yield return network as IFlexRayCluster;
                }
            }
        }

        /// <summary>
        /// List of all networks that are a CAN bus and mapped to the specified channel
        /// </summary>
        /// <param name="channelNumber">The channel the CAN bus is mapped to</param>
        /// <exception cref="ObjectDisposedException">If the database manager is not valid or container is not initilized with database files (if not called from inside OnLoadConfiguration by mistake)</exception>
        public IEnumerable<ICANBus> GetAllCANNetworksForChannel(UInt16 channelNumber)
        {
            foreach (IDBNetwork network in GetAllNetworksForAppChannel(new ApplicationChannel(channelNumber, BusType.BUS_TYPE_CAN)))
            {
                if (network is ICANBus)
                {
                    yield return network as ICANBus;
                }
            }
        }

        /// <summary>
        /// Node and frame names are compared case-insensitively. Only the first transmitted frame
        /// that equals framePath, or contains a nested frame whose __FramePath equals it, is
        /// searched. If the signal is not in that frame the result is null, and later frames are
        /// not tried.
        /// </summary>
        public IMappedSignal GetSignal(IC2XBus network, string nodeName, string framePath, string signalName)
        {
            IMappedSignal foundSignal = null;
            IC2XFrame foundFrame = null;
            IC2XNode foundNode = TryFindNode(network, nodeName);
            if (null != foundNode)
            {
                foreach (IC2XFrame txFrame in foundNode.TxC2XFrames)
                {
                    if (txFrame.Name.Equals(framePath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundFrame = txFrame;
                    }
                    else
                    {
                        // foundFrame stays null unless a nested frame matches, which decides
                        // whether the loop moves on.
                        TryFindChildFrame(framePath, txFrame, ref foundFrame);
                    }
                    if (null != foundFrame)
                    {
                        foundSignal = TryFindSignal(foundFrame, signalName);
                        break;
                    }
                }
            }
            return foundSignal;
        }

        /// <summary>
        /// Depth-first search through mapped signals whose structure definition is a frame. Only
        /// frames with a non-empty __FramePath attribute are compared or descended into. break ends
        /// only the current level.
        /// </summary>
        private void TryFindChildFrame(string framePath, IC2XFrame parentFrame, ref IC2XFrame pFoundFrame)
        {
            foreach (IMappedSignal mappedSignal in parentFrame.MappedSignals)
            {
                if (null != mappedSignal)
                {
                    IC2XFrame fr = mappedSignal.Signal.OpaqueStructDef as IC2XFrame;
                    if (null != fr)
                    {
                        if (fr.Attributes.AttributeExists("__FramePath"))
                        {
                            string framePathFromAttr = "";
                            fr.Attributes.GetStringValue("__FramePath", ref framePathFromAttr);
                            if (!string.IsNullOrEmpty(framePathFromAttr))
                            {
                                if (framePathFromAttr.Equals(framePath, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    pFoundFrame = fr;
                                    break;
                                }
                                else
                                {
                                    TryFindChildFrame(framePath, fr, ref pFoundFrame);
                                }
                            }
                        }
                    }
                }
            }
        }
        private IMappedSignal TryFindSignal(IC2XFrame foundFrame, string signalName)
        {
            foreach (IMappedSignal mappedSignal in foundFrame.MappedSignals)
            {
                // The comparison is called on signalName, so it must not be null; a match is
                // case-insensitive.
                if (signalName.Equals(mappedSignal.Signal.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return mappedSignal;
                }
            }

            return null;
        }
        private IC2XNode TryFindNode(IC2XBus network, string nodeName)
        {
            foreach (IC2XNode txNode in network.C2XNodes)
            {
                if (txNode.Name.Equals(nodeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return txNode;
                }
            }

            return null;
        }
        #endregion


        private void DoCloseDatabases()
        {
            if (databasesOpen == 0)
            {
                return;
            }

            // The databases are copied into a list first so the set is not being enumerated while
            // CloseDatabase closes its members.
            List<Vector.COMdbLib.IDatabase> dbsToClose = new List<Vector.COMdbLib.IDatabase>();

            foreach (Vector.COMdbLib.IDatabase db in Databases)
            {
                dbsToClose.Add(db);
            }

            foreach (Vector.COMdbLib.IDatabase db in dbsToClose)
            {
                mDBManager.CloseDatabase(db);
                databasesOpen--;
            }

            mNetworkNames.Clear();
            mAppChannelMappings.Clear();
        }

        /// <summary>
        /// Closing by network name closes the whole database file behind that network and drops
        /// only that network's cached name and mapping.
        /// </summary>
        private void DoCloseDatabase(string networkName)
        {
            if (databasesOpen == 0)
            {
                return;
            }

            // GetNetwork throws ObjectDisposedException after disposal, even though the counter
            // check above has passed.
            IDBNetwork network = GetNetwork(networkName);
            if (null == network)
            {
                return;
            }

            // A network without a database leaves the counter and caches untouched.
            Vector.COMdbLib.IDatabase db = network.Database;
            if (db != null)
            {
                mDBManager.CloseDatabase(db);
                databasesOpen--;

                mNetworkNames.Remove(networkName);
                mAppChannelMappings.Remove(network);
            }
        }

        /// <summary>
        /// Closes whatever is open, then opens every database file from the interface in order and
        /// caches each file's name and application-channel mapping for its network. The first
        /// failure undoes this call's opens and throws.
        /// </summary>
        private void ReopenDatabases()
        {
            if (databasesOpen > 0)
            {
                DoCloseDatabases();
            }

            Vector.COMdbLib.IDatabase dbLib = null;
            List<Vector.COMdbLib.IDatabase> dbLibs = new List<Vector.COMdbLib.IDatabase>();

            foreach (IDatabaseFile dbFile in mDBInterface.GetDatabaseFiles())
            {
                OpenDatabaseResult openDBResult = mDBManager.OpenDatabase(dbFile.OpeningInfo, ref dbLib);
                if (dbLib != null)
                {
                    // The database is recorded before the result is checked, so a file that came
                    // back with a database object but a failure result is also closed by the
                    // rollback below.
                    dbLibs.Add(dbLib);
                    databasesOpen++;
                }
                
                if ((openDBResult != OpenDatabaseResult.OpenDatabase_Success)  ||  (dbLib == null))
                {
                    // When a database object came back, its OpenInfoString explains the failure;
                    // otherwise the text is generic.
                    string msg = "Couldn't open database: " + (dbLib != null ? dbLib.OpenInfoString : "Unknown error");

                    // close all opened databases
                    foreach (Vector.COMdbLib.IDatabase db in dbLibs)
                    {
                        // Rollback closes only the databases opened by this call and keeps
                        // databasesOpen in step with them, drops the names and mappings this call
                        // cached, then reports the failure as a DatabaseException.
                        mDBManager.CloseDatabase(db);
                        databasesOpen--;
                    }
                    mNetworkNames.Clear();
                    mAppChannelMappings.Clear();
                    throw new DatabaseException(msg);
                }
                
                
                // database was opened, cache some values
                IDBNetwork nw = dbLib.DBNetwork;
                // Dictionary.Add throws ArgumentException on a repeated key, so every database
                // file must have a distinct Name, and each network may appear only once as a
                // mapping key.
                mNetworkNames.Add(dbFile.Name, nw);
                mAppChannelMappings.Add(nw, new AppChannelMapping(dbFile.GetApplicationChannels()));
            }

        }
    }
}
