// Stand-in for the Dignite.Abp.Notifications package (not served): publishing a notification records it for each of its
// users (in the in-memory store) and logs it.
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace Dignite.Abp.Notifications
{
    public enum NotificationSeverity
    {
        Info = 0,
        Success = 1,
        Warn = 2,
        Error = 3
    }

    public class NotificationData : Dictionary<string, object?>
    {
    }

    /// <summary>A notification as one user received it.</summary>
    public class UserNotification : Entity<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        public Guid UserId { get; set; }
        public string NotificationName { get; set; } = "";
        public NotificationData Data { get; set; } = new();
        public NotificationSeverity Severity { get; set; }
        public DateTime CreationTime { get; set; }
        public UserNotification(Guid id) : base(id) { }
    }

    public interface INotificationPublisher
    {
        Task PublishAsync(string notificationName, NotificationData data, NotificationSeverity severity, Guid[] userIds);
    }

    public class NotificationPublisher(IRepository<UserNotification, Guid> repository, ICurrentTenant currentTenant, IClock clock, ILogger<NotificationPublisher> logger)
        : INotificationPublisher, ITransientDependency
    {
        public async Task PublishAsync(string notificationName, NotificationData data, NotificationSeverity severity, Guid[] userIds)
        {
            foreach (var userId in userIds.Distinct())
            {
                await repository.InsertAsync(new UserNotification(Guid.NewGuid())
                {
                    TenantId = currentTenant.Id, UserId = userId, NotificationName = notificationName, Data = data, Severity = severity, CreationTime = clock.Now
                });
                logger.LogInformation("Notification {Name} to user {UserId}: {Data}", notificationName, userId, string.Join(", ", data.Select(d => $"{d.Key}={d.Value}")));
            }
        }
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class DigniteAbpNotificationsModule : AbpModule { }
}
