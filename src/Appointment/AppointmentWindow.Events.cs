namespace TelmeLix.Appointment
{
    public partial class AppointmentWindow
    {
        /// <summary>
        /// Wires the inspector's and the item's events to this window's handlers; from then on the
        /// window is available.
        /// </summary>
        private void InitSystemEvents()
        {
            InspectorEvents.PageChange += Inspector_PageChange;
            InspectorEvents.Activate += Inspector_Activate;
            InspectorEvents.Deactivate += Inspector_Deactivate;
            InspectorEvents.Close += Inspector_Close;
            Appointment.PropertyChange += Appointment_PropertyChange;
            Appointment.Write += Appointment_Write;
            Available = true;
        }
    }
}
