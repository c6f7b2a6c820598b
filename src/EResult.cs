/*
 * Three outcomes: success, running and failure; kSuccess is zero and so the default.
 */
using Godot;

public enum EResult {
    kSuccess,
    kRunning,
    kFailure,
};
