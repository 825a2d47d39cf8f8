using System.Net.Sockets;using System.Threading;
namespace TPMControlUtility{public class SdkConfigParams{public bool firstUser=false;public float rate=1925.9259f;public bool triggerStartIn=false;public bool triggerStopIn=false;public Thread sendDataThread;public bool running;public bool isLittleEndian=true;public TcpClient commClient;}}
