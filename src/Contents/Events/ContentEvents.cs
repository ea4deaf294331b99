/*
 * Wraps Entity Framework state events for content entities. ContentEventArgs copies the old and
 * new state and the entity. ContentEventBase<T> forwards those args to a typed handler for schema
 * T.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Elvavex.Contents.Events
{
    public class ContentEventBase<T> : IContentEvent where T : ContentBase
    {
        public Action<object, T, ContentEventArgs> ProccessEvent { get; set; }
        
        public ContentEventBase()
        {
            SchemaName = typeof(T).Name;
        }

        public ContentEventBase(Action<object, T, ContentEventArgs> proccessEvent, int order = 1) : this()
        {
            ProccessEvent = proccessEvent;
            Order = order;
        }

        public void OnEvent(object sender, ContentEventArgs e)
        {
            if (ProccessEvent != null)
            {
                // Target is null for entities that are not ContentBase, and the handler then gets
                // null. A ContentBase of a type other than T throws on the cast.
                ProccessEvent(sender, (T)e.Target, e);
            }
        }

        public string SchemaName { get; }

        public int Order { get; }

    }

    public class ContentEventArgs
    {
        public ContentEventArgs(EntityStateChangedEventArgs e)
        {
            EFArgs = e;
            this.OldState = e.OldState;
            this.NewState = e.NewState;
            this.Target = e.Entry.Entity as ContentBase;
        }
        public ContentEventArgs(EntityTrackedEventArgs e)
        {
            EFArgs = e;
            // A freshly tracked entity had no prior state, so Detached stands for the old one.
            this.OldState = EntityState.Detached;
            this.NewState = e.Entry.State;
            this.Target = e.Entry.Entity as ContentBase;
        }
        public EntityEntryEventArgs EFArgs { get; private set; }
        public Microsoft.EntityFrameworkCore.EntityState OldState { get; set; }
        public Microsoft.EntityFrameworkCore.EntityState NewState { get; set; }
        public ContentBase Target { get; set; }
        public EntityEntry Entry => EFArgs?.Entry;
    }
}
