namespace PhotoDesk.Core.Immich;

/// <summary>Какое изображение нужно от Immich.</summary>
public enum MediaKind
{
    /// <summary>Миниатюра для сетки (маленькая).</summary>
    Thumbnail,

    /// <summary>Большое превью для просмотра.</summary>
    Preview,

    /// <summary>Лицо человека.</summary>
    PersonFace,

    /// <summary>Превью без правок.</summary>
    PreviewUnedited,

    /// <summary>Оригинал в полном размере, без правок.</summary>
    Original,
}
