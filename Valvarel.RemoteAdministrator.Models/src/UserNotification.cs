/*
 * Links one user to one notification setting through their ids and navigations, with a collection
 * of Notification records that starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models
{
    public class UserNotification
    {
        #region Db Fields
        public Guid Id { get; set; }

        public Guid NotificationSettingId { get; set; }
        public NotificationSetting NotificationSetting { get; set; }

        public Guid UserId { get; set; }
        public User User { get; set; }
        #endregion

        #region Navigational Properties
        public ICollection<Notification> Notifications { get; set; } = new List<Notification>();
        #endregion
    }
}
