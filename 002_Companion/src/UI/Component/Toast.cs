/*
 * Wraps one notification: the constructor stores the message, its lifetime in seconds and its
 * type, and attaches a bottom-centre notification manager to the window. Show posts the
 * notification without a title.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace Companion.UI.Component
{
    public class Toast
    {
        private readonly string m_message;
        private readonly int m_expiration;
        private readonly NotificationType m_type;
        private readonly WindowNotificationManager m_toast;

        public Toast(Window window, string message, int expirationTimeout, NotificationType type) 
        {
            m_message = message;
            m_expiration = expirationTimeout;
            m_type = type;
            m_toast = new WindowNotificationManager(window)
            {
                Position = NotificationPosition.BottomCenter,
            };
        }

        public void Show()
        {
            // Each call posts a new notification, so Show can be called more than once.
            var notification = new Notification(null, m_message, m_type, TimeSpan.FromSeconds(m_expiration));
            m_toast.Show(notification);
        }
    }
}
