/*
 * Keeps the list of opened database files and passes open, close and reopen requests on to every
 * registered IDBLibManager. The constructor first checks COMdbLib through a temporary manager: it
 * exchanges configuration values with it, reads its version and deletes it. Only after that does
 * it allocate the lists and the main DBLibManager. Once Dispose clears the main manager,
 * OpenDatabase, CloseDatabase, CloseAllDatabases, ReopenAllDatabases and the DBLibManager property
 * throw ObjectDisposedException. Closing raises DatabaseClosing first, then removes the files and
 * tells the managers.
 */
namespace Vector.CANalyzer.DatabaseUtils
{
  using Vector.CANalyzer.Database;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;

  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   This class represents Database Files.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  internal class DatabaseFile
    : IDatabaseFile
  {
    //=========================================================================
    // Constructors
    //=========================================================================
    //-----------------------------------------------------------------------
    public DatabaseFile(string openingInfo, string name)
    //-----------------------------------------------------------------------
    {
      this.m_OpeningInfo = openingInfo;
      this.m_Name = name;

      // Starts with an empty channel list, so GetApplicationChannels never returns null for a file
      // opened without channels.
      m_AppChannels = new List<ApplicationChannel>();
    }

    //-----------------------------------------------------------------------
    public DatabaseFile(string openingInfo, string name, IList<ApplicationChannel> appChannels)
    //-----------------------------------------------------------------------
    {
      this.m_OpeningInfo = openingInfo;
      this.m_Name = name;
      // Copies the caller's list, so later changes to that list do not affect this file; a null
      // list throws ArgumentNullException.
      m_AppChannels = new List<ApplicationChannel>(appChannels);
    }

    //=========================================================================
    // Properties
    //=========================================================================
    //-----------------------------------------------------------------------
    public string Path
    //-----------------------------------------------------------------------
    {
      get
      {
        return "";
      }
    }

    //-----------------------------------------------------------------------
    public string Name
    //-----------------------------------------------------------------------
    {
      get
      {
        return m_Name;
      }
    }

    //-----------------------------------------------------------------------
    public string OpeningInfo
    //-----------------------------------------------------------------------
    {
      get
      {
        return m_OpeningInfo;
      }
    }

    //=========================================================================
    // Public Methods
    //=========================================================================

    //-----------------------------------------------------------------------
    public IList<ApplicationChannel> GetApplicationChannels()
    //-----------------------------------------------------------------------
    {
      // Returns the stored list itself, not a copy, so callers can change this file's channels
      // through it.
      return m_AppChannels;
    }

    //=========================================================================
    // Private Members
    //=========================================================================
    private string m_Name;
    private string m_OpeningInfo;

    private IList<ApplicationChannel> m_AppChannels; 
  }


  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   This class represents single element in the project, that manages
  ///   access to COMdbLib.
  ///   Used to encapsulate COMdbLib version specific code.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  public sealed class DBLibAccess : IDatabase, IDisposable
  {
    //=========================================================================
    // Constructors / Destructor
    //=========================================================================
    public DBLibAccess(uint minRequiredIFVersion)
      : this( false, minRequiredIFVersion )
    {
    }

    public DBLibAccess(bool asMaster, uint minRequiredIFVersion)
    {
      // This manager serves only the version check below; it is deleted before the main
      // DBLibManager is built.
      var dbManager = Vector.COMdbLib.COMdbLibModule.CreateDBManager();
      if (dbManager == null)
      {
        throw new DatabaseException("Could not access COMdbLib");
      }

      // the operation is: S(XOR) a b => R; R(XOR) a b => S
      long randomNo = dbManager.Configuration ^ 8680926319472108971L;
      // Writes three values in a fixed order: the value read XORed with the constant, then zero,
      // then the process id XORed with that same result.
      dbManager.SetConfiguration(randomNo);
      dbManager.SetConfiguration(0);
      dbManager.SetConfiguration(System.Diagnostics.Process.GetCurrentProcess().Id ^ randomNo);

      uint minor = 0, micro = 0, build = 0;
      string info = "";
      dbManager.GetVersionInfo(ref minor, ref micro, ref build, ref info);

      // First try to avoid messing up the registration of the dbWrapper.
      dbManager.Delete();

      // Rejects the library when minor is below 3 or micro is below minRequiredIFVersion; for
      // example, minor 4 and micro 2 with a required 3 throws, and the message carries the version
      // text the library reported.
      if (minor < 3 || micro < minRequiredIFVersion)
      {
        throw new DatabaseException("COMdbLib doesn't have required version; actual version is " + info);
      }

      m_DatabaseFiles = new List<IDatabaseFile>();

      m_Managers = new List<IDBLibManager>();

      // Created only after the version check has passed and both lists have been allocated.
      m_MainManager = new DBLibManager(this, asMaster );
    }

    /// <summary>
    ///   Destructor
    /// </summary>
    public void Dispose()
    {
      // A second Dispose does nothing because each field is set to null after release;
      // m_DatabaseFiles is kept, and the null main manager is what makes later calls throw.
      if (m_MainManager != null)
      {
        m_MainManager.Dispose();
        m_MainManager = null;
      }

      if (m_Managers != null)
      {
        // Registered managers are only removed from the list, not disposed.
        m_Managers.Clear();
        m_Managers = null;
      }
    }

    //=========================================================================
    // Public Methods
    //=========================================================================
    //-----------------------------------------------------------------------
    public void OpenDatabase(string openingInfo, string dbNetworkName)
    //-----------------------------------------------------------------------
    {
      if (m_MainManager == null)
        throw new ObjectDisposedException("DBLibAccess");

      // There is no duplicate check, so opening the same name twice adds two entries, and every
      // registered manager reopens all databases, not just the new one.
      m_DatabaseFiles.Add(new DatabaseFile(openingInfo, dbNetworkName));

      foreach(IDBLibManager manager in m_Managers)
      {
      manager.ReopenAllDatabases();
      }
    }

    //-----------------------------------------------------------------------
    public void OpenDatabase(string openingInfo,
                              string dbNetworkName,
                              IList<ApplicationChannel> appChannels)
    //-----------------------------------------------------------------------
    {
      if (m_MainManager == null)
        throw new ObjectDisposedException("DBLibAccess");

      // Works like the two-argument overload, except that the file keeps its own copy of
      // appChannels.
      m_DatabaseFiles.Add(new DatabaseFile(openingInfo, dbNetworkName, appChannels));

      foreach (IDBLibManager manager in m_Managers)
      {
        manager.ReopenAllDatabases();
      }
    }

    //-----------------------------------------------------------------------
    public DBLibManager DBLibManager
    //-----------------------------------------------------------------------
    {
      get
      {
        if (m_MainManager == null)
          throw new ObjectDisposedException("DBLibAccess");

        return m_MainManager;
      }
    }
    //-----------------------------------------------------------------------
    public void CloseAllDatabases()
    //-----------------------------------------------------------------------
    {
      if (m_MainManager == null)
        throw new System.ObjectDisposedException( "DBLibAccess" );

      // Fire "DatabaseClosing" event, before actually closing the database
      if (DatabaseClosing != null)
      {
        // A null name signals that every database is closing, and the event is raised while the
        // file list is still complete.
        DatabaseClosing(null);
      }

      m_DatabaseFiles.Clear();

      foreach (IDBLibManager manager in m_Managers)
      {
        // The same null name goes to each manager after the file list has been emptied.
        manager.CloseDatabase(null);
      }
    }

    //-----------------------------------------------------------------------
    public void CloseDatabase(Vector.COMdbLib.IDBNetwork databaseNetwork)
    //-----------------------------------------------------------------------
    {
      if ( m_MainManager == null )
      {
        throw new System.ObjectDisposedException("DBLibAccess");
      }

      // If the main manager yields no name, or no open file has that name, the method returns
      // without raising DatabaseClosing or notifying any manager.
      string name = m_MainManager.GetNetworkName(databaseNetwork);
      if (string.IsNullOrEmpty(name)) return;

      // Find returns the first match, so when names are duplicated only one entry is removed per
      // call.
      DatabaseFile dbFile = (DatabaseFile)m_DatabaseFiles.Find(
        delegate(IDatabaseFile item)
        {
          return item.Name == name;
        } );


      if( dbFile == null )
        return;

        // Fire "DatabaseClosing" event, before actually closing the database
        if (DatabaseClosing != null)
        {
          // Raised before the file is removed, so handlers can still find it through
          // GetDatabaseFiles.
          DatabaseClosing(name);
        }


      m_DatabaseFiles.Remove(dbFile);

      foreach (IDBLibManager manager in m_Managers)
      {
        manager.CloseDatabase(name);
      }
    }

    //-----------------------------------------------------------------------
    public void ReopenAllDatabases()
    //-----------------------------------------------------------------------
    {
      if (m_MainManager == null)
        throw new System.ObjectDisposedException("DBLibAccess");

      foreach (IDBLibManager manager in m_Managers)
      {
        manager.ReopenAllDatabases();
      }
    }

    //-----------------------------------------------------------------------
    public void FireDatabaseChanged()
    //-----------------------------------------------------------------------
    {
      // DatabaseChangedPrior handlers run before DatabaseChanged handlers; this method only raises
      // the events and does not reopen databases or change the file list.
      if ( DatabaseChangedPrior != null )
      {
        DatabaseChangedPrior();
      }

      if ( DatabaseChanged != null )
      {
        DatabaseChanged();
      }
    }

    //-----------------------------------------------------------------------
    public event DatabaseChangedEventHandler DatabaseChanged;
    public event DatabaseChangedEventHandler DatabaseChangedPrior;
    public event DatabaseClosingEventHandler DatabaseClosing;
    //-----------------------------------------------------------------------

    //-----------------------------------------------------------------------
    public IList<IDatabaseFile> GetDatabaseFiles()
    //-----------------------------------------------------------------------
    {
      // Returns the live list, so callers see later opens and closes and can modify the list
      // directly.
      return m_DatabaseFiles;
    }

    //-----------------------------------------------------------------------
    public void AddDBLibManager(IDBLibManager manager)
    //-----------------------------------------------------------------------
    {
      // A manager added here receives every later reopen and close request; there is no duplicate
      // check, so a manager added twice is notified twice.
      m_Managers.Add(manager);
    }

    //-----------------------------------------------------------------------
    public void RemoveDBLibManager(IDBLibManager manager)
    //-----------------------------------------------------------------------
    {
      // Removes only the first occurrence of the manager.
      m_Managers.Remove(manager);
    }
    //=========================================================================
    // Private member variables
    //=========================================================================

    private DBLibManager m_MainManager;
    private List<IDBLibManager> m_Managers;
    private List<IDatabaseFile> m_DatabaseFiles;
  }

}
