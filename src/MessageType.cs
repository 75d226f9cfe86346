/// <summary>
/// Chat message kinds, sent as one byte; PlayerLogin shares PlayerJoin's value.
/// </summary>
public enum MessageType : byte
{
    ChatMessage,
    RoomMessage,
    RoomCreate,
    RoomLeave,
    RoomRemove,
    RoomList,
    PlayerList,
    PlayerJoin,
    PlayerLogin = PlayerJoin,
    PlayerLogout,
    ServerMessage,
    PrivateMessage,
    ChangeName,
    ChangeStatus,
    NoName,
    RequestSetName
}
