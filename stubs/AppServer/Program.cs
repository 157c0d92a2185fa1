// Stand-in for the application server: serves IKGnPametWCF on localhost at the port given as
// the first argument, until the process is stopped.
using System;
using System.Threading;

var server = new AppServer.Server();
server.Start(int.Parse(args[0]));
Console.WriteLine("Listening on net.tcp://localhost:" + server.Port + "/IKGnPametWCF");
Thread.Sleep(Timeout.Infinite);
