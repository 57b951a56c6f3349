// Stand-in for the Evdara health agent, another program that the service supervises: it only
// runs until it is ended. See README.md.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
