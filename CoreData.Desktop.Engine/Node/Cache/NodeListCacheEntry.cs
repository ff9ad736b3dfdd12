/*
 * Holds a cached list of child nodes with the time it was filled and an expiry computed from a
 * timeout, which callers test through IsExpired and can move with SetExpiration.
 */
using System;
using System.Collections.Generic;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Node.Cache
{
    public class NodeListCacheEntry
    {
        private DateTime _expires;

        public NodeListCacheEntry(List<VirtualNode> children, TimeSpan timeout)
        {
            var dateTimeNow = DateTime.Now;
            Children = children;
            _expires = dateTimeNow.Add(timeout);
            UpdateTime = dateTimeNow;
        }

        public DateTime UpdateTime { get; private set; }
        public List<VirtualNode> Children { get; private set; }
        /// <summary>
        /// The comparison is inclusive, so a zero timeout makes the entry expired as soon as it is
        /// built.
        /// </summary>
        public bool IsExpired => _expires <= DateTime.Now;

        public void SetExpiration(DateTime time)
        {
            _expires = time;
        }
    }
}
