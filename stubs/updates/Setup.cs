// Stand-in for the next Smart Hub release's installer: it installs nothing, it writes the switches it was
// started with to a log beside its own exe, so an update can be seen to have started it.
File.WriteAllText(System.Reflection.Assembly.GetEntryAssembly().Location + ".log", string.Join(" ", args));
