using System.Collections;
using System.Collections.Generic;

namespace Vector.CANalyzer.Database
{
    /// <summary>
    /// Receives the name of the network whose database is closing.
    /// </summary>
    public delegate void DatabaseClosingEventHandler(string networkName);

    public delegate void DatabaseChangedEventHandler();

    // interface which implements methods called by the current Database object
    public interface IDBLibManager
    {
        /// <summary>
        /// Called by the Database object so the manager can drop its objects for that network.
        /// </summary>
        void CloseDatabase(string networkName);
        /// <summary>
        /// Lets the manager rebuild its state after a reopen instead of keeping stale references.
        /// </summary>
        void ReopenAllDatabases();
    };

    public interface IDatabase
    {
        // Event which is fired after a database was loaded by the measurement setup
        event DatabaseChangedEventHandler DatabaseChanged;

        // Event which is fired before a database will be closed by the measurement setup
        event DatabaseChangedEventHandler DatabaseChangedPrior;

        /// <summary>
        /// Carries the network name so handlers can release state for that network only.
        /// </summary>
        event DatabaseClosingEventHandler DatabaseClosing;

        // This methods returns the names of all database files in the measurement setup
        IList<IDatabaseFile> GetDatabaseFiles();

        // Every object, which wants to call functions in Database objects need
        // to implement this class and to add the object to the Database via
        // AddDBLibManager. Then the object is able to call back to this object
        // if Database is closed or reopened. So reopening a database don´t invalidates
        // all objects.

        void AddDBLibManager(IDBLibManager manager);

        /// <summary>
        /// Removing a manager stops the close and reopen callbacks to it.
        /// </summary>
        void RemoveDBLibManager(IDBLibManager manager);
    };

    /// <summary>
    /// Describes one database file loaded in the measurement setup.
    /// </summary>
    public interface IDatabaseFile
    {
        // This method returns the opening info of this database file, e.g. "mybusdb.dbc (cc - CANdb++ v1.7.45; PPC)"
        string OpeningInfo{get;}

        // This method returns the path, e.g. "c:/users/<username>/documents/vector/<projectname>/"
        string Path{ get;}

        // This method returns the name of this database file
        string Name{ get;}
       
        // This method returns all application channels (e.g. bus interfaces in this database file)
        IList<ApplicationChannel> GetApplicationChannels();
     };
}
