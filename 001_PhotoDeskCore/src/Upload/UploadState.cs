namespace PhotoDesk.Core.Upload;

/// <summary>Stand eines einzelnen Fotos.</summary>
public enum UploadState { Pending, Ready, Uploading, Done, Duplicate, Unsupported, Failed }
