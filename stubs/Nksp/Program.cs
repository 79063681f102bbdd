// Stand-in for the game client Bin/Nksp.exe, which can't be had here. It prints the arguments and the
// working folder it was started with, then keeps running until it is closed, as the game does, so that
// GameLaunch.IsRunning and the installer see a running game.
Console.WriteLine("Nksp started with: " + string.Join(' ', args));
Console.WriteLine("working folder: " + Environment.CurrentDirectory);
Thread.Sleep(Timeout.Infinite);
