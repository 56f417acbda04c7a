namespace PhotoDesk.Core.Upload;

/// <summary>Zustand eines Upload-Laufs.</summary>
public enum UploadPhase { Idle, Preparing, WaitingForConfirmation, Uploading, Done, Stopped, Failed }
