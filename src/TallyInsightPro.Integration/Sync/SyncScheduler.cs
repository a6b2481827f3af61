/*
 * Keeps a single Quartz job, which runs ScheduledSyncJob repeatedly at a fixed number of minutes
 * apart. Scheduling deletes any existing job under the fixed key before adding a new job and
 * trigger. Unscheduling deletes the job by the same key.
 */
using Quartz;
using Quartz.Impl.Matchers;

namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Manages the single recurring scheduled-sync Quartz job.
/// </summary>
public sealed class SyncScheduler
{
    private const string JobName = "scheduled-sync";
    private const string JobGroup = "sync";

    private static readonly JobKey Key = new(JobName, JobGroup);
    /// <summary>
    /// The trigger key is the job name plus "-trigger", in the same group.
    /// </summary>
    private static readonly TriggerKey TriggerKeyValue = new(JobName + "-trigger", JobGroup);

    private readonly ISchedulerFactory _schedulerFactory;

    public SyncScheduler(ISchedulerFactory schedulerFactory)
    {
        _schedulerFactory = schedulerFactory;
    }

    public async Task ScheduleAsync(int intervalMinutes, CancellationToken ct = default)
    {
        IScheduler scheduler = await _schedulerFactory.GetScheduler(ct);
        // Deleting first lets rescheduling replace an earlier job, because Quartz rejects
        // ScheduleJob for a job key that already exists. Deleting a job also removes its triggers.
        await scheduler.DeleteJob(Key, ct);

        IJobDetail job = JobBuilder.Create<ScheduledSyncJob>()
            .WithIdentity(Key)
            .Build();

        ITrigger trigger = TriggerBuilder.Create()
            .WithIdentity(TriggerKeyValue)
            .StartNow()
            .WithSimpleSchedule(x => x
                .WithIntervalInMinutes(Math.Max(1, intervalMinutes))
                .RepeatForever())
            .Build();

        await scheduler.ScheduleJob(job, trigger, ct);
    }

    public async Task UnscheduleAsync(CancellationToken ct = default)
    {
        IScheduler scheduler = await _schedulerFactory.GetScheduler(ct);
        await scheduler.DeleteJob(Key, ct);
    }
}
