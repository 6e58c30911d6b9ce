/*
 * Notification channels, delivery outcomes and staff notification kinds, each numbered from 1.
 */
namespace BranoRel.Domain.Entities.Notifications;

public enum NotificationChannel { InApp = 1, WhatsApp = 2, Sms = 3 }

public enum NotificationStatus { Sent = 1, Failed = 2, Skipped = 3 }

public enum StaffNotificationKind { OrderPlaced = 1, OrderEdited = 2 }
