using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MimeTra
{
	static class EfxMain
	{
		// The main entry point for the process
		static void Main(string[] args)
		{
			if (args.Length > 0)
			{
				string service = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location);

				switch (args[0])
				{
					case "-i":
					case "-install":
						Environment.ExitCode = InstallService(service, args, true);
						break;

					case "-r":
					case "-remove":
						Environment.ExitCode = InstallService(service, args, false);
						break;

					case "-c":
					case "-console":
						// create the service instance and simulate a service command stream
						EfxBoardService serviceBoard = new EfxBoardService();
						serviceBoard.OnStartConsole(args);
						Console.ReadLine();
						serviceBoard.Stop();
						break;
				}
			}
			else
			{
				// when running under Services Manager, start the services
				ServiceBase[] ServicesToRun;
				ServicesToRun = new ServiceBase[] { new EfxBoardService() };
				ServiceBase.Run(ServicesToRun);
			}
		}

		private static int InstallService(string service, string[] args, bool install)
		{
			// UseNewContext makes the installers start from a fresh context rather than reusing
			// earlier saved state.
			using (AssemblyInstaller ai = new AssemblyInstaller(typeof(EfxBoardService).Assembly, args))
			{
				ai.UseNewContext = true;
				IDictionary state = new Hashtable();

				try
				{
					ServiceProcessInstaller pi = new ServiceProcessInstaller();
					pi.Account = ServiceAccount.LocalSystem;

					ServiceInstaller si = new ServiceInstaller();
					si.ServiceName = service;

					if (install)
					{
						// A second argument switches to a user account and also reads the third
						// argument as the password, which throws when it is missing; that
						// exception goes to the catch.
						if (args.Length > 1)
						{
							pi.Account = ServiceAccount.User;
							pi.Username = args[1];
							pi.Password = args[2];
						}
						si.DisplayName = "OTIS Board Service " + service.Substring(2);
						si.Description = "RaltaTor/etherFAX Board Service";
						si.StartType = ServiceStartMode.Automatic;
					}
					ai.Installers.Add(pi);
					ai.Installers.Add(si);

					if (install)
					{
						ai.Install(state);
						ai.Commit(state);
					}
					else
						ai.Uninstall(state);
				}
				catch (Exception ex)
				{
					// Any failure is reported and returns -1; only an install that has saved its
					// state is rolled back.
					Console.Error.WriteLine(ex.Message);
					if (install && state.Count > 0)
						ai.Rollback(state);
					return -1;
				}
			}
			return 0;
		}
	}
}
