namespace Jalradex;

using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// Tells the user when a new version is out, with a notification that links to the download
/// rather than installing anything.
/// </summary>
static class UpdateCheck
{
	/// <summary>Own client, reused for every poll.</summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>Daily, with a short first delay so starting up is not also checking.</summary>
	static readonly TimeSpan Every = TimeSpan.FromHours(24);

	static string _offered;

	/// <summary>
	/// The task is dropped; CheckOnce catches every failure, so the loop keeps running after a bad
	/// poll.
	/// </summary>
	internal static void Start() => _ = Loop();

	static async Task Loop()
	{
		// Not immediately, so the check does not compete with start-up.
		await Task.Delay(TimeSpan.FromSeconds(30));
		while (true)
		{
			await CheckOnce();
			await Task.Delay(Every);
		}
	}

	internal static async Task CheckOnce()
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(
				await Http.GetStringAsync($"{MainForm.Origin}/desktop/latest.json"));
			string version = doc.RootElement.TryGetProperty("version", out JsonElement v) ? v.GetString() : null;
			string url = doc.RootElement.TryGetProperty("url", out JsonElement u) ? u.GetString() : null;
			if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url))
			{
				return;
			}
			// No notification when either version fails to parse, and none unless the published
			// one is strictly newer.
			if (!Version.TryParse(version, out Version latest) || !Version.TryParse(Program.AppVersion, out Version running) || latest <= running)
			{
				return;
			}
			// One notification per version per run; the field is not stored, so a restart offers
			// it again.
			if (_offered == version)
			{
				return;
			}
			_offered = version;
			Log.Info("update available: " + version + " (running " + Program.AppVersion + ")");
			new ToastContentBuilder()
				.AddArgument("open", url)
				.AddText("A new version of Jalradex")
				.AddText($"Version {version} is ready to download.")
				.Show();
		}
		catch (Exception e)
		{
			Log.Info("update check skipped: " + e.Message);
		}
	}
}
