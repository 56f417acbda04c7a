namespace PhotoDesk.Core.Immich;

/// <summary>Каким путём приложение связывается с сервером.</summary>
public enum ConnectionRoute { None, Local, External }
