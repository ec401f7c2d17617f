/*
 * Enumerations for a project's hosting place and its version control kind.
 */
using Elvavex;
using Elvavex.Contents;

using Elvavex.Helpers;
using System.Net.Http.Headers;

namespace ProjectsNS.Models
{
	public enum HostingType
	{
		None,

		Elrotec_Debug = 10,
		Elrotec_Release = 20,
		Elvavex = 30,
		Aspone = 40,
		Forpsi = 50,
	}

	public enum VersionControlType
	{
		None,

		SvnStorm,
		SvnElvavex,
		GitElvavex,
	}
}
