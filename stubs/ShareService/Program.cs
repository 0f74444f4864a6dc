/*
 * Starts the stand-in for the share and licence server (see ShareServiceApp.cs) on
 * http://localhost:5173 unless --urls names another address.
 */
ShareService.ShareServiceApp.Build(args).Run();
