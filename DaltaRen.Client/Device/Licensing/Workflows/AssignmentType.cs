/*
 * Names the three ways licenses get assigned to device license demands.
 */
namespace DaltaRen.Client.Device.Licensing.Workflows
{
    internal enum AssignmentType
    {
        AutoAssign,
        ManualAssign,
        UploadAssign
    }
}
