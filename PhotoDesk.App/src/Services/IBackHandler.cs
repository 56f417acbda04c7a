namespace PhotoDesk.Services;

/// <summary>
/// Контракт для страниц, которым нужен перехват клавиши «Назад». Если возвращает
/// true — back не выполняется (страница сама решает: закрыть оверлей, откатить
/// выделение и т.д.).
/// </summary>
public interface IBackHandler
{
    /// <summary>True — back перехвачен, дальше навигация идти не должна.</summary>
    bool TryGoBack();

    /// <summary>
    /// Симметричная пара к <see cref="TryGoBack"/> для клавиши «Вперёд».
    /// По умолчанию false — обычная навигация вперёд.
    /// </summary>
    bool TryGoForward() => false;
}
