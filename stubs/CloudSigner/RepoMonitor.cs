// Stand-in for the vendor library CloudSigner.RepoClient: runs the RepoServer process, tells when it
// is ready or has ended, and starts it again when it ends unexpectedly.
using System.Diagnostics;
using CloudSigner.Configuration;

namespace CloudSigner.RepoClient;

public class RepoMonitor
{
	private const string ReadyLine = "RepoServer ready";
	private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(1);
	private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);

	private readonly ICloudSignerConfig config;
	private readonly object sync = new();
	private SynchronizationContext context;
	private Process process;
	private bool stopping;

	public RepoMonitor(ICloudSignerConfig config)
	{
		this.config = config;
	}

	public enum RepoEvent { Started, Failure }

	/// <summary>Raised on the SynchronizationContext current when Start() ran, or directly without one.</summary>
	public event Action<RepoEvent> RepoEventHandler;

	public void Start()
	{
		lock (sync)
		{
			context = SynchronizationContext.Current;
			stopping = false;
			if (process == null)
				Launch();
		}
	}

	/// <summary>Marks that the server is expected to end: it is not started again.</summary>
	public void PrepareToStop()
	{
		lock (sync)
			stopping = true;
	}

	/// <summary>Waits a little for the server to exit by itself, then kills it.</summary>
	public void Stop()
	{
		Process running;
		lock (sync)
		{
			stopping = true;
			running = process;
		}
		if (running == null)
			return;
		try
		{
			if (!running.WaitForExit(StopTimeout))
			{
				running.Kill(true);
				running.WaitForExit(StopTimeout);
			}
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
		{
			// Already gone.
		}
	}

	// Called under the lock.
	private void Launch()
	{
		var start = new ProcessStartInfo(DotnetHost())
		{
			WorkingDirectory = config.RepoPath,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		start.ArgumentList.Add(Path.Combine(config.RepoPath, config.RepoFile));

		var started = new Process { StartInfo = start, EnableRaisingEvents = true };
		var ready = 0;
		started.OutputDataReceived += (_, e) =>
		{
			if (e.Data == null)
				return;
			Debug.WriteLine("RepoServer: " + e.Data);
			if (e.Data.Trim() == ReadyLine && Interlocked.Exchange(ref ready, 1) == 0)
				Raise(RepoEvent.Started);
		};
		started.ErrorDataReceived += (_, e) =>
		{
			if (e.Data != null)
				Debug.WriteLine("RepoServer error: " + e.Data);
		};
		started.Exited += (_, _) => OnExited(started);
		try
		{
			started.Start();
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			Debug.WriteLine("RepoServer could not be started: " + ex.Message);
			started.Dispose();
			Raise(RepoEvent.Failure);
			ScheduleRestart();
			return;
		}
		process = started;
		started.BeginOutputReadLine();
		started.BeginErrorReadLine();
	}

	private void OnExited(Process exited)
	{
		lock (sync)
		{
			if (process != exited)
				return;
			process = null;
			if (!stopping)
				ScheduleRestart();
		}
		Raise(RepoEvent.Failure);
	}

	private void ScheduleRestart()
	{
		Task.Delay(RestartDelay).ContinueWith(_ =>
		{
			lock (sync)
			{
				if (!stopping && process == null)
					Launch();
			}
		});
	}

	private void Raise(RepoEvent repoEvent) => context.PostOrRun(() => RepoEventHandler?.Invoke(repoEvent));

	// The dotnet host running this process if there is one, else the one on the PATH.
	private static string DotnetHost()
	{
		var current = Environment.ProcessPath;
		var name = Path.GetFileNameWithoutExtension(current ?? "");
		return string.Equals(name, "dotnet", StringComparison.OrdinalIgnoreCase) ? current : "dotnet";
	}
}
