namespace PhotoDesk.Core.Upload;

/// <summary>Этап загрузки.</summary>
public enum UploadPhase { Idle, Preparing, WaitingForConfirmation, Uploading, Done, Stopped, Failed }
