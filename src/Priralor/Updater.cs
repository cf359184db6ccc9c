using System.Security.Cryptography;

namespace Priralor;

/// <summary>
/// An update moves the running program file aside as "&lt;program file&gt;.previous", since a running
/// program may be renamed but not deleted, and puts the new build under the program's own name.
/// </summary>
internal static class Updater
{
    /// <summary>
    /// This assembly's own file, never the host that loaded it.
    /// </summary>
    private static string ProgramFile => typeof(Updater).Assembly.Location;
    private static string PreviousFile => ProgramFile + ".previous";

    /// <summary>
    /// The previous process may still be exiting, so removal is retried for about five seconds. If
    /// the file still can't go, the start goes on and the next start tries again.
    /// </summary>
    internal static void AwaitPrevious()
    {
        for (int attempt = 0; attempt < 50 && File.Exists(PreviousFile); attempt++)
        {
            try { File.Delete(PreviousFile); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Replaces the program in place with the running build itself and throws when the file now
    /// under the program's name differs from it. The previous file stays for the next start.
    /// </summary>
    internal static void SelfTest()
    {
        string program = ProgramFile, copy = program + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string before = Hash(program);
        try
        {
            File.Copy(program, copy);
            File.Move(program, PreviousFile);
            File.Move(copy, program);
        }
        finally { File.Delete(copy); }
        if (Hash(program) != before) throw new IOException("The updated program differs from the running build.");
    }

    private static string Hash(string path) { using FileStream s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
}
