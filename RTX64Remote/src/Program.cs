/*
 * Runs the service under the service control manager, or, when started from a console, calls
 * testservice, which starts it, waits for Enter, then stops it.
 */
using System;
using System.ServiceProcess;

namespace RTX64Remote {
  static class Program {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main() {
      if (Environment.UserInteractive) {
        RTX64RemoteService s = new RTX64RemoteService();
        s.testservice();
      } else {
        ServiceBase[] ServicesToRun;
        ServicesToRun = new ServiceBase[]
        {
          new RTX64RemoteService()
        };
        ServiceBase.Run(ServicesToRun);
      }
    }
  }
}
