namespace PhotoDesk.Core.Immich;

/// <summary>Über welchen Weg die App mit dem Server spricht.</summary>
public enum ConnectionRoute { None, Local, External }
