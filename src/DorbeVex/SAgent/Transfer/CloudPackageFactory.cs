/*
 * Builds a CloudPackage for a batch of data units, passing the session account's login together
 * with the shared session and backup server given at construction.
 */
namespace DorbeVex.SAgent.Transfer {
	extern alias L;
	using SOS.Client.Core;
	using SOS.Client.Core.Domain;
	using SOS.Client.Core.Web;
	using L::DorbeVex.Client.Library;
	using System.Collections.Generic;

	public class CloudPackageFactory : ICloudPackageFactory {

		private readonly IBackupSession session;
		private readonly IBackupServer server;

		public CloudPackageFactory(IBackupSession session, IBackupServer server) {
			Guard.AgainstNull(session, "session");
			Guard.AgainstNull(server, "server");

			this.session = session;
			this.server = server;
		}

		public ICloudPackage New(IReadOnlyCollection<DataUnit> units) {
			return new CloudPackage(session.Account.Login, units, session, server);
		}
	}
}
