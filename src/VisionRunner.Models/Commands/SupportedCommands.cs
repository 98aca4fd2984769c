/*
 * Lists the fourteen commands a request can carry. With no explicit values they are numbered from
 * 0 in declaration order, so reordering them changes the numbers sent as JSON.
 */
namespace VisionRunner.Models.Commands
{
    /// <summary>
    /// The commands the vision server accepts.
    /// </summary>
    public enum SupportedCommands
    {
        QUIT,
        OPENCAMERAS,
        CLOSECAMERAS,
        OPENLIGHTINGDEVICES,
        CLOSELIGHTINGDEVICES,
        UPDATECONTEXT,
        CLEANUP,
        CHECKIFREADY,
        HASLOADEDSUCCESSFULLY,
        RUN,
        GENERATEIMAGE,
        PASTEIMAGE,
        PASTEIMAGETOHISTORYCOMMAND,
        GETSTEPRESULT
    }
}
