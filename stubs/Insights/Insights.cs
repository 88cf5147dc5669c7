/*
 * STAND-IN for the maker's analytics service (Xamarin.Insights). It does nothing but accept the
 * calls the player makes, writing them to the player's log; nothing is sent anywhere.
 */
using System.Collections.Generic;
using Xamarin.AndroidPlayer;

namespace Xamarin
{
	static class Insights
	{
		public static void Initialize (string apiKey, string appVersion, string appName)
		{
			Logger.Log ("Insights stand-in: {0} {1}", appName, appVersion);
		}

		public static void Identify (string id, IDictionary<string, string> traits)
		{
			Logger.Log ("Insights stand-in: installation {0}", id);
		}
	}
}
