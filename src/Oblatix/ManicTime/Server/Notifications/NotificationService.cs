using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService(Database database)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("DELETE FROM notifications WHERE user_id = $userId", cancellationToken, ("$userId", userId));
    }
}
