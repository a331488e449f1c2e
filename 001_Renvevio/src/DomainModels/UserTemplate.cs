/*
 * Flat record of a template as listed for a user: ordering, type, operation type, mobile icon and
 * open mode, strategy id and an unread count. It has no base class and no change notification.
 */
using System;

namespace Renvevio.DomainModels
{
    public class UserTemplate
    {
        public int Id { get; set; }
        
        public string Name { get; set; }
        
        public int Owner { get; set; }
        
        public int Seq { get; set; }
        
        public int Type { get; set; }
        
        public int OperationType { get; set; }
        
        public int MobileIconId { get; set; }
        
        public int MobileOpenMode { get; set; }
        
        public int StrategyId { get; set; }
        
        public string MutableAdd { get; set; }
        public int UnreadCount { get; set; }
    }
}
