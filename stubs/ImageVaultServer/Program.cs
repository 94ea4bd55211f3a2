/*
 * Starts the ImageVault server stand-in on 127.0.0.1 with the port, image bank folder and client
 * credentials from appsettings.json or the command line, and serves until stopped.
 */
ImageVaultServer.ImageVaultServerApp.Build(args).Run();
