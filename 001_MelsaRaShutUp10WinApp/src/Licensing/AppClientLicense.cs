/*
 * Adapts the base client license to this app. The constructor passes the product ID and mode flags
 * and installs a public key when none is set. Saving goes through the service with retries, while
 * loading reads the stored license from global settings.
 */
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Threading;

namespace MelsaRa.ShutUp10.WinApp.Licensing
{
	internal class AppClientLicense : ClientLicense
	{
		public AppClientLicense() : base(SharedGlobals.ProductID, SharedConfig.IsFortressMode, SharedConfig.IsBlueCon)
		{
			// The key is only assigned when CryptoClient.PK is null or empty, so a key set earlier
			// stays in place.
			if (string.IsNullOrEmpty(CryptoClient.PK))
				CryptoClient.PK = "<RSAKeyValue><Modulus>tb3XbeH85vipUXnKKpnPJKt2EPta/J7Y+coFuO8ITRXXxDjXjL+VJ2xNiy7UO4xpC18HkYGHMwGczJ3XvtjOaMle1bXWP413vnt60CwCwtSa5FdrxUbMT0WGtMZ4843P7T/qtV2rao4Q5qXlhlC2bT5PhJm/nUtO6rG3ywhd3MXdmeBZZ7vWk49IDd3BM42gZGNKbhCEwohQFT+FT5ZagPS3krKyMZCTCHgrrH9RjA/ftPtIluJA7SBdnDtv5H2Pf9ssIQ8OZK7Pz2e4nCupYHClxATeNT+XjBNmdvr3R3I0gDfH8uNpDqlrOJh1eQgi0dKkMGNYtZQmgPRk4538/fXx2kAnBu1ymO59/UzLZbCXR75p9TKM84WA0FlA3ija8t/2Y7AOOro+YWA7rQwega43EfRMrRATglNy39iKPFNBvi2VHsGQB09NEcNAQB8Z+bAF+pruuY4eOWJjTwoIN32bgtbT78eMJCd1fjKnI6USjjULXmCvbYZvaKU2s4O41MHjyX6QZ6cG0GVwRHQCZZoP7WEnqHvSEUtwAftTeKaZNa5TZ1ygEYhkwwEy0hK+5lO7omSfYojILfLeQ18jVnaG3BeC/t6RzJnw9XS3ISVLVTmAnG6s7BcEzR62G0BbBg0kBOlf904atMfZCZvCbHjYUkCUa16zlJZPV23XL00=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		}

		protected override void SaveEncryptedLicense(string license)
		{
			const int maxAttempts = 3;
			// Makes up to three StoreLicense calls with 500 ms between them and no sleep after the
			// last. For example, results false, false, true return after the third call, having
			// slept 1 s in total.
			for (var attempt = 1; attempt <= maxAttempts; attempt++)
			{
				var result = GlobalServiceManager.StoreLicense(license);
				// The result is compared with true, so both false and null count as a failed
				// attempt.
				if (result == true)
					return;

				Internals.Log?.Warning($"StoreLicense attempt {attempt}/{maxAttempts} did not persist the license (result={result?.ToString() ?? "null"}).");
				if (attempt < maxAttempts)
					Thread.Sleep(500);
			}
			// Reached only after every attempt failed. The method logs and returns normally
			// without throwing.
			Internals.Log?.Error("Failed to persist the license via the service after multiple attempts; it may not survive a restart while the service is unavailable.");
		}

		protected override string LoadEncryptedLicense()
		{
			// Loading reads the global settings object directly, with no service call or retry.
			return Globals.GlobalSettingsManager.GlobalSettings.License;
		}
	}
}
