/*
 * Starts a shell script as a worker through the launcher on non-Windows systems, where the job
 * stays inactive, and checks one request/response exchange over standard streams and the exit
 * code.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Windows.Processes;

namespace torraVik.Tests.Windows.Processes;

public sealed class JobObjectWorkerLauncherTests
{
    [Fact]
    public async Task Starts_the_worker_without_a_job_object_off_Windows_and_talks_to_it_over_standard_streams()
    {
        if (OperatingSystem.IsWindows())
        {
            return; // на Windows процесс назначается в объект задания; здесь проверяется запуск без него
        }

        using var job = KillOnCloseJob.Create();
        Assert.False(job.IsActive);
        var launcher = new JobObjectWorkerLauncher(job, NullLogger<JobObjectWorkerLauncher>.Instance, "/bin/sh");

        // The script reads one line, echoes it with a prefix and exits with code 3, so both
        // replies can be checked.
        using var worker = launcher.Start(["-c", "read request; echo \"ответ на $request\"; exit 3", "--worker"]);
        await worker.StandardInput.WriteLineAsync("запрос");
        // Without the flush the line may stay buffered, leaving both sides waiting.
        await worker.StandardInput.FlushAsync();

        Assert.Equal("ответ на запрос", await worker.StandardOutput.ReadLineAsync());
        // WaitAsync turns a hung worker into a timeout failure instead of a stuck test.
        await worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(3, worker.ExitCode);
    }
}
