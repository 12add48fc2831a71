/*
 * Defines the exception type that the database layer throws, for example when the COMdbLib manager
 * cannot be created or reports too old a version. Each constructor passes its arguments straight
 * to System.Exception.
 */
namespace Vector.CANalyzer.Database
{
  using System;

  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   This class represents Database Exceptions.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  [Serializable]
  public class DatabaseException
    : System.Exception
  {
    //=========================================================================
    // Constructors
    //=========================================================================
    public DatabaseException()
      : base()
    {
    }

    public DatabaseException(string message)
      : base( message )
    {
    }

    public DatabaseException(string message, System.Exception innerException)
      : base( message, innerException )
    {
    }

    /// <summary>
    /// Needed together with [Serializable] so that an instance can be rebuilt from serialized data.
    /// </summary>
    protected DatabaseException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context
    )
      : base( info, context )
    {
    }
  }
}
