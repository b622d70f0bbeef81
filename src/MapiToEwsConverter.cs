using CommonAPI;
using Microsoft.Exchange.WebServices.Data;

namespace MOCommunicator
{
    public static class MapiToEwsConverter
    {
        /// <summary>
        /// Builds an unsaved appointment from the MAPI calendar item's subject, body, location and
        /// times. The service may still be null here.
        /// </summary>
        public static Appointment ConvertToEwsAppointment(ExchangeService service, Aspose.Email.Mapi.MapiCalendar calendar, LogGenerator logger)
        {
            var appointment = new Appointment(service)
            {
                Subject = calendar.Subject,
                Body = new MessageBody(calendar.Body ?? string.Empty),
                Location = calendar.Location,
                Start = calendar.StartDate,
                End = calendar.EndDate
            };
            logger?.WriteLog("MapiToEwsConverter: converted calendar item. Subject=" + calendar.Subject);
            return appointment;
        }
    }
}
