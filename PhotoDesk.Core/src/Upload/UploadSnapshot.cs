namespace PhotoDesk.Core.Upload;
/// <summary>Данные прогресса загрузки для интерфейса.</summary>
public sealed record UploadSnapshot(UploadPhase Phase, string Message, int ToPrepare, int Hashed,
                                    int ToUpload, int Uploaded, int Duplicates, int Unsupported, int Failed,
                                    long BytesToSend, long BytesSent,
                                    int AwaitingConfirmation, long AwaitingBytes,
                                    string CurrentFile, string[] RecentErrors);
