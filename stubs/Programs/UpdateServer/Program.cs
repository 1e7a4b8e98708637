// Stand-in for the vendor's update server, for hand runs: UpdateServer.exe <setups folder> <port>.
// Map the host to it with BRIMEREL_HOSTS=www.vendor.example=127.0.0.1:<port>.
class Program {
    static void Main(string[] args) {
        using (var s = new Stubs.Update.UpdateServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0)) {
            System.Console.WriteLine("listening on 127.0.0.1:" + s.Port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
