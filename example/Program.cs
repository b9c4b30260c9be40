using System;
using System.Collections.Generic;
using System.IO;
using DataModule;
using ErrorControl;
using Priteren;
using Priteren.Common.Constants;
using Priteren.Protocol.Application;

namespace Example
{
	/// <summary>
	/// The host's part of a CGolApp service: its port (the CommCenter port of the config), its
	/// backup folder and its resource strings. It accepts the Event and Guardian protocols.
	/// </summary>
	class CExampleApp : CGolApp
	{
		private static Dictionary<string, string> s_strings = new Dictionary<string, string>()
		{
			{ "errAlreadyRunning", "O serviço já está em execução." },
			{ "errStarting", "Erro iniciando o serviço." },
			{ "errStopping", "Erro parando o serviço." },
			{ "errOnDataBaseConnecting", "Erro conectando com o banco de dados." },
		};

		public CExampleApp()
			: base("Global\\{5E0C3C52-2F4A-4B8E-9C61-0D7A3B9E6A11}", _ApplicationCode.CommCenter)
		{
		}

		public override string BackupDirectory
		{
			get { return CDataModuleControl.GetApplicationConfig().CommCenter.PathBackup; }
		}

		public override int ServerProcessPort
		{
			get { return CDataModuleControl.GetApplicationConfig().CommCenter.ServerProcessPort; }
		}

		public override bool OnCommunicationConnectReceive(ref CBaseProtocol protocol)
		{
			return protocol is CEventsProtocol || protocol is CGuardianProtocol;
		}

		protected override string GetResourceString(string name)
		{
			string text;
			return s_strings.TryGetValue(name, out text) ? text : name;
		}
	}

	class Program
	{
		static int Main()
		{
			CExampleApp app = new CExampleApp();
			Console.WriteLine("Starting the service on port {0} (config: {1})...", app.ServerProcessPort,
				Path.GetFullPath(Path.Combine("Config", "Config.XML")));
			if (!app.Start())
				return 1;

			// The first watchdog pass (after 5 s) checks the licence; without a valid Register.xml
			// the service sets Exit and stops before opening the database or its TCP port.
			while (app.IsRunning)
				System.Threading.Thread.Sleep(200);

			if (app.Exit.WaitOne(0))
			{
				Console.WriteLine("Stopped at the licence check: the service is not licensed here.");
				while (CErrorList.Next() != null)
					Console.WriteLine("  {0} ({1})", CErrorList.Error.Message.Replace("\n", " "), CErrorList.Error.Code);
				return 2;
			}
			return 0;
		}
	}
}
