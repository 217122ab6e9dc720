/*
 * Enums that tag remote commands: whether an object is a parameter or a component, what kind of
 * command a message carries, and which connection lifecycle step is meant.
 */
namespace RemoSharpRhino.RemoCommand
{
    public enum ComponentType
    {
        Parameter = 1,
        Component = 2,
    }

    public enum CommandType
    {
        WireAddOrRemove = 1,
        ObjectAdd = 3,
        ObjectDelete = 4,
        ObjectChange = 5,
        ObjectMove = 6,
        ObjectUpdate = 7,
        LifeCycle = 8,
        CanvasViewport = 9,
        Select = 10,
        RemoParameter = 11,
        RemoButton = 12,
        Mouse = 13,
        Information = 14,
        Undo = 15,
    }

    public enum LifeCycle
    {
        handshake = 1,
        ping = 2,
        disconnect = 3,
        sync = 4,
        reconnect = 5
    }
}
