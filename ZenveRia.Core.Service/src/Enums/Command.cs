/*
 * STOMP frame commands, covering client requests and server reply frames.
 */
namespace ZenveRia.Core.Service.Enums;

public enum Command
{
    CONNECT,
    STOMP,
    CONNECTED,
    ERROR,
    SEND,
    RECEIPT,
    DISCONNECT,
}
