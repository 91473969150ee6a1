/*
 * A sealed internal exception type that carries only a message.
 */
namespace ElbeDex;

internal sealed class VncResumeRefusedException(string message) : Exception(message);
