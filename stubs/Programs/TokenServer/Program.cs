// Stand-in for the Microsoft token endpoint, for hand runs: TokenServer.exe <tenants folder> <port>.
// Map the host to it with BRIMEREL_HOSTS=login.microsoftonline.com=127.0.0.1:<port>.
class Program {
    static void Main(string[] args) {
        using (var s = new Stubs.Office365.TokenServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0)) {
            System.Console.WriteLine("listening on 127.0.0.1:" + s.Port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
