// Does the host's part after install: runs PLMAuthroizeInstaller on the SQLite database named by the first argument.
using Kingdee.BOS;
using Kingdee.K3.PLM.Common.Installer.Security;

PLMAuthroizeInstaller installer = new PLMAuthroizeInstaller();
// args[0] is the SQLite database path; with no argument this line throws.
installer.Context = new Context() { ConnectionString = "Data Source=" + args[0] + ";Mode=ReadWrite" };
installer.OnPostInstall(installer, installer);
