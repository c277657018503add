// Stand-in for .NET Framework's InstallUtil.exe: runs the [RunInstaller(true)] installers of an assembly.
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.Serialization.Formatters.Binary;

namespace DBInstall
{
	public class InstallUtil
	{
		// InstallUtil.exe [/u] /key=value ... ASSEMBLY
		public static int Main(string[] args)
		{
			string assemblyPath = args[args.Length - 1];
			string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
			InstallContext context = new InstallContext();
			bool uninstall = false;
			// Only the exact argument /u turns on uninstall, and every other argument before the
			// assembly becomes a parameter; the real tool also accepts spellings such as
			// /uninstall.
			for (int i = 0; i < args.Length - 1; i++)
			{
				int equals = args[i].IndexOf('=');
				if (args[i] == "/u")
				{
					uninstall = true;
				}
				else
				{
					context.Parameters[args[i].Substring(1, equals - 1)] = args[i].Substring(equals + 1);
				}
			}
			ArrayList installers = new ArrayList();
			foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(type))
				{
					Installer installer = (Installer)Activator.CreateInstance(type);
					installer.Context = context;
					installers.Add(installer);
				}
			}

			IDictionary state = new Hashtable();
			if (uninstall)
			{
				state = null;
				try
				{
					if (File.Exists(statePath))
					{
						using (FileStream file = File.OpenRead(statePath))
						{
							state = (IDictionary)new BinaryFormatter().Deserialize(file);
						}
					}
					foreach (Installer installer in installers)
					{
						installer.Uninstall(state);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					return 1;
				}
				File.Delete(statePath);
				return 0;
			}

			try
			{
				foreach (Installer installer in installers)
				{
					installer.Install(state);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				foreach (Installer installer in installers)
				{
					installer.Rollback(state);
				}
				Console.WriteLine("The install failed and was rolled back.");
				return 1;
			}
			foreach (Installer installer in installers)
			{
				installer.Commit(state);
			}
			using (FileStream file = File.Create(statePath))
			{
				new BinaryFormatter().Serialize(file, state);
			}
			Console.WriteLine("The install completed.");
			return 0;
		}
	}
}
