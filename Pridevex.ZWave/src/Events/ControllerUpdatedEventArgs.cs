/*
 * Carries to an event handler the node that changed on the controller and the kind of update, both
 * set by the constructor.
 */
using Pridevex.ZWave.Devices;
using Pridevex.ZWave.Enums;

namespace Pridevex.ZWave.Events
{
	public class ControllerUpdatedEventArgs
	{
		public IDeviceInfo ChangedNode = null;
		public ApplicationControllerUpdateStatuses ChangedStatus = ApplicationControllerUpdateStatuses.NONE;
	
		public ControllerUpdatedEventArgs(IDeviceInfo changedNode, ApplicationControllerUpdateStatuses status)
		{
			this.ChangedNode = changedNode;
			this.ChangedStatus = status;
		}
	}
}
