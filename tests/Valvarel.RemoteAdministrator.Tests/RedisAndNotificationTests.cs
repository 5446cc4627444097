using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using StackExchange.Redis;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The console server's Redis cache (RedisHelper on RedisCacheService, Redis on 127.0.0.1:6379) and
/// the notification rule that device moves rest on (PostgreSQL on 127.0.0.1).
/// </summary>
[Collection("ValvarelWebHost")]
public class RedisAndNotificationTests
{
    [Fact]
    public void VerificationCodeAndAttemptsLiveInTheirOwnRedisDatabaseUntilRemoved()
    {
        LibraryTests.InitWithPlainSettings();
        var email = $"{Guid.NewGuid():N}@example.test";

        RedisHelper.SetVerificationCode(email, "123456", TimeSpan.FromMinutes(5));
        Assert.Equal("123456", RedisHelper.GetVerificationCode(email));

        // The code sits, with its expiry, in the database numbered VerificationCodes and in no
        // other.
        using (var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
        {
            var key = "VerificationCode:" + email;
            var own = redis.GetDatabase((int)RedisDatabaseIndex.VerificationCodes);
            Assert.True(own.KeyExists(key));
            Assert.NotNull(own.KeyTimeToLive(key));
            Assert.False(redis.GetDatabase((int)RedisDatabaseIndex.AgentSubTasksWithAgentId).KeyExists(key));
        }

        RedisHelper.RemoveVerificationCode(email);
        Assert.Null(RedisHelper.GetVerificationCode(email));

        // Failed attempts count up from a missing key (0) and start again after a reset.
        RedisHelper.IncrementAttempt(email, TimeSpan.FromMinutes(5));
        RedisHelper.IncrementAttempt(email, TimeSpan.FromMinutes(5));
        Assert.Equal(2, RedisHelper.GetAttemptCount(email));
        RedisHelper.ResetAttemptCount(email);
        Assert.Equal(0, RedisHelper.GetAttemptCount(email));
    }

    [Fact]
    public async Task GroupChangesGatherInOneUnreadNotificationUntilItIsRead()
    {
        using var database = new TestDatabase("notification_test");
        using var db = database.Context();
        var user = new User { Id = Guid.NewGuid(), Name = "watcher", LastLoginTime = DateTime.UtcNow };
        var setting = new NotificationSetting { Id = Guid.NewGuid(), Type = NotificationType.GroupChangeWarning, CreatedByUserId = user.Id };
        var userNotification = new UserNotification { Id = Guid.NewGuid(), NotificationSettingId = setting.Id, UserId = user.Id };
        db.AddRange(user, setting, userNotification);
        await db.SaveChangesAsync();

        async Task Move(string deviceName)
        {
            var devices = new List<DevicesInfo> { new DevicesInfo { DeviceName = deviceName, ChangeTime = DateTime.UtcNow } };
            Assert.True(await NotificationHelper.SendNotificationAsync(db, setting, userNotification, devices));
            await db.SaveChangesAsync();
        }

        await Move("PC01");
        await Move("PC02");
        var unread = await db.Notifications.AsNoTracking().SingleAsync(x => x.UserNotificationId == userNotification.Id);
        Assert.False(unread.IsRead);
        Assert.Equal(new[] { "PC01", "PC02" },
            JsonConvert.DeserializeObject<MoveDeviceToGroupDto>(unread.Arguments).DevicesInfo.Select(x => x.DeviceName));

        // Once read, the next move opens a new notification.
        (await db.Notifications.SingleAsync()).IsRead = true;
        await db.SaveChangesAsync();
        await Move("PC03");
        Assert.Equal(2, await db.Notifications.CountAsync(x => x.UserNotificationId == userNotification.Id));
    }
}
