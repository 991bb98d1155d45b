// Stand-in for the real-time subsystem's remote debugger service, which is not rebuilt here.
// It gives the service a contract with one operation, so that its ServiceHost can open.
using System;
using System.ServiceModel;

namespace RtRemoteDebug {
  [ServiceContract]
  public interface IRtService {
    [OperationContract]
    String GetMachineName();
  }

  public class RtService : IRtService {
    public String GetMachineName() {
      return Environment.MachineName;
    }
  }
}
