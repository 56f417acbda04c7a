namespace PhotoDesk.Core.Upload;

/// <summary>Состояние одного фото в очереди.</summary>
public enum UploadState { Pending, Ready, Uploading, Done, Duplicate, Unsupported, Failed }
