/*
 * Starts the service by running a Server, and closes the database that Server shares when the
 * process exits.
 */
using System;

using EducateMeCommon;
using System.Windows.Forms;

namespace EducateMeService
{
  class Program
  {
    public static void Main(string[] args)
    {
      // This handler is registered before Run, so the exit cleanup is already in place.
      AppDomain.CurrentDomain.ProcessExit += AppDomain_ProcessTerminated;
      Server s = new Server();
      s.Run();
    }

    static void AppDomain_ProcessTerminated(object sender, EventArgs e)
    {
      Server.database.Close();
    }
  }
}
