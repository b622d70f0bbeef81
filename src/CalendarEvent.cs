/*
 * Carries the unique id and subject of one listed calendar appointment.
 */
using Microsoft.Exchange.WebServices.Data;

namespace MOCommunicator
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
    }
}
