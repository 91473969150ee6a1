/*
 * Two-mode enum with explicit numbers; Protected is 0 and therefore the default value.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public enum ClientRuntimeProtectionMode { Protected = 0, Update = 1 }
