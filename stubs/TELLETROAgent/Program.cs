// Stand-in for the remote agent TELLETROAgent.exe, which is not part of this code: it hosts the
// web remote's public Listener on port 8080 for phones and browsers.
using Common;

namespace TELLETROAgent
{
    class Program
    {
        static void Main(string[] args)
        {
            new Config().Init();
            new Listener(8080).Run();
        }
    }
}
