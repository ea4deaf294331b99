/*
 * Dispatches a content event to the registered handlers whose schema name equals the target's, in
 * ascending Order. Events with a null target are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using Elvavex.Contents;
using Elvavex.Contents.Events;

namespace Elvavex.Services;

public class ContentEventService
{
    private IEnumerable<IContentEvent> events;

    public ContentEventService( IEnumerable<IContentEvent> events )
    {
        this.events = events;
    }

    protected IEnumerable<IContentEvent> getEvents(string schemaName)
    {
        // OrderBy is stable, so handlers with equal Order run in registration order. The query is
        // rebuilt on each call.
        return events.Where(it => it.SchemaName == schemaName).OrderBy(it => it.Order);
    }

    public virtual void ProcessEvent(object sender, ContentEventArgs contentEventArgs)
    {
        var content = contentEventArgs.Target;
        if (content == null)
            return;
        var events = getEvents(content.SchemaName);
        foreach (var evt in events)
            evt.OnEvent(sender, contentEventArgs);
    }
}
