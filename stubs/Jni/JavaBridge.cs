// Stand-in for the Java side of the Java bridge: a Java virtual machine with the database's Java
// driver loaded from the client library. Not the real thing: sessions open, cancel and release, and
// the commands they are sent fail, as no DBM server stands behind them. IJniSessionFactory and
// IJniSession are the bridge's API to the Java side.
using System;
using System.Collections.Generic;

namespace Sellalor.MaxDb.Dbm.Jni
{
  /// <summary>
  /// Opens DBM sessions of the Java driver.
  /// </summary>
  public interface IJniSessionFactory
  {
    IJniSession CreateJniSession(string hostname, string dbname);
  }

  /// <summary>
  /// A DBM session of the Java driver.
  /// </summary>
  public interface IJniSession
  {
    /// <summary>
    /// Runs a DBM command and returns its reply.
    /// </summary>
    string Execute(string command);

    void Cancel();

    void Release();
  }

  public sealed class JavaVirtualMachine : IJniSessionFactory
  {
    public JavaVirtualMachine(string javaHome, string classPath)
    {
      JavaHome = javaHome;
      ClassPath = classPath;
    }

    public string JavaHome { get; }

    public string ClassPath { get; }

    /// <summary>
    /// The sessions opened so far, in order.
    /// </summary>
    public List<JavaDbmSession> Sessions { get; } = new List<JavaDbmSession>();

    public IJniSession CreateJniSession(string hostname, string dbname)
    {
      var session = new JavaDbmSession(hostname, dbname);
      Sessions.Add(session);
      return session;
    }
  }

  public sealed class JavaDbmSession : IJniSession
  {
    public JavaDbmSession(string hostname, string dbname)
    {
      Hostname = hostname;
      DbName = dbname;
    }

    public string Hostname { get; }

    public string DbName { get; }

    public bool Cancelled { get; private set; }

    public bool Released { get; private set; }

    /// <summary>
    /// The commands sent so far, in order.
    /// </summary>
    public List<string> Commands { get; } = new List<string>();

    public string Execute(string command)
    {
      Commands.Add(command);
      throw new NotSupportedException("The Java side stand-in has no DBM server to run commands on.");
    }

    public void Cancel() => Cancelled = true;

    public void Release() => Released = true;
  }
}
