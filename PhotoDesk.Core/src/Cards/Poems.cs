/*
 * Keeps a fixed set of birthday poem templates grouped by addressee and helps pick and personalise
 * one. Guess chooses an addressee from a name and optional age, For returns the templates for that
 * addressee, and Fill puts a name and an age phrase into the chosen template and trims it.
 * FirstName takes the first word of a full name for the greeting. All data is static and read-only
 * after initialisation, and no state is shared between calls, so the methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PhotoDesk.Core.Cards;

/// <summary>Стихотворные поздравления: шаблоны {name} и {years} и выбор подходящего шаблона.</summary>
public static class Poems
{
    /// <summary>
    /// Pairs each addressee value with a Russian label, in a fixed order of nine entries. Every
    /// value listed here has at least two templates in All, so For never returns an empty list for
    /// an addressee taken from this list.
    /// </summary>
    public static IReadOnlyList<(Addressee Addressee, string Text)> Addressees { get; } =
    [
        (Addressee.Woman, "Женщине"),
        (Addressee.Man, "Мужчине"),
        (Addressee.Mother, "Маме"),
        (Addressee.Father, "Папе"),
        (Addressee.Grandmother, "Бабушке"),
        (Addressee.Grandfather, "Дедушке"),
        (Addressee.Child, "Ребёнку"),
        (Addressee.Friend, "Другу или подруге"),
        (Addressee.Colleague, "Коллеге")
    ];

    /// <summary>
    /// Templates as pairs of addressee and text, with lines separated by \r\n. There are 24 in
    /// total: three each for Woman, Man, Mother, Father, Child and Friend, and two each for
    /// Grandmother, Grandfather and Colleague. Texts that use the {name} placeholder get the name
    /// from Fill. The parent and grandparent templates address the person by role and have no
    /// placeholder, so Fill leaves their text unchanged apart from trimming.
    /// </summary>
    private static readonly (Addressee, string)[] All =
    [
        (Addressee.Woman,
            "{name}, с днём рождения!\r\nПусть сбываются мечты,\r\nБудет больше вдохновения,\r\nСолнца, смеха, теплоты!\r\nПусть удача рядом ходит,\r\nСердце радостью поёт\r\nИ тебя везде находит\r\nСамый добрый поворот!"),

        (Addressee.Woman,
            "Пусть этот день, как яркий свет,\r\nПодарит радость и улыбки,\r\nА впереди — лишь много лет\r\nБез суеты и без ошибки.\r\n{name}, будь счастливой и любимой,\r\nПусть дом наполнится теплом,\r\nА жизнь — красивой, щедрой, дивной\r\nИ доброй сказкой — день за днём!"),

        (Addressee.Woman,
            "Пусть в этот день звучат вокруг\r\nВесёлый смех и тёплые слова,\r\nПусть рядом будут близкие и друг,\r\nА от счастья — кругом голова!\r\n{name}, цветов тебе и света,\r\nЛюбви, что греет, как весна,\r\nИ пусть всегда, зимой и летом,\r\nДуша будет мечты полна!"),

        (Addressee.Man,
            "{name}, с днём рождения тебя!\r\nЗдоровья крепкого, удачи,\r\nЧтоб жил ты, радуясь, любя,\r\nИ с лёгкостью решал задачи!\r\nПусть рядом будут те, кто дорог,\r\nПусть дом надёжным будет, светлым,\r\nА впереди — ещё так много\r\nПутей счастливых и заветных!"),

        (Addressee.Man,
            "Желаем, {name}, в этот час\r\nТепла семейного и света,\r\nЧтоб каждый день, как в первый раз,\r\nБыл полон радости и лета!\r\nПусть дело спорится, как надо,\r\nДрузья — надёжны и верны,\r\nА дома ждёт всегда награда —\r\nУлыбки близких и родных!"),

        (Addressee.Man,
            "Пусть новый год твой будет ярким,\r\nПусть будет много сил и планов,\r\nПобед больших, наград и подарков,\r\nУдачи — без любых обманов!\r\n{name}, будь всегда в ударе,\r\nПусть жизнь дарит лишь добро,\r\nА счастье, как в хорошей паре,\r\nШагает рядом — и легко!"),

        (Addressee.Mother,
            "Мама, милая, родная,\r\nС днём рождения тебя!\r\nТы как солнышко — сияя,\r\nГреешь нас, всегда любя.\r\nПусть морщинки — лишь от смеха,\r\nПусть болезни — стороной,\r\nПусть во всём тебе успеха,\r\nСчастья, радости, покой!"),

        (Addressee.Mother,
            "Спасибо, мама, за заботу,\r\nЗа нежность рук и мудрость слов,\r\nЗа то, что ты в любую погоду\r\nНам даришь свет, тепло, любовь!\r\nС днём рождения, родная!\r\nПусть сбывается мечта,\r\nТы у нас одна такая —\r\nНаше счастье, теплота!"),

        (Addressee.Mother,
            "Мамочка, сегодня твой день —\r\nПусть он будет светлым и ясным,\r\nПусть уходит прочь любая тень,\r\nА каждый миг — простым и прекрасным!\r\nМы тебя обнимаем крепко\r\nИ желаем от всей души:\r\nБудь здорова, весела, и редко —\r\nТолько радостью — спеши!"),

        (Addressee.Father,
            "Папа, с днём рождения!\r\nТы — опора и пример,\r\nПусть в делах всегда везенье,\r\nСил — без всяких полумер!\r\nПусть здоровье будет крепким,\r\nПусть улыбка — до ушей,\r\nНу а мы, твои детки,\r\nБудем радостью твоей!"),

        (Addressee.Father,
            "Наш папа — самый лучший в мире,\r\nМы поздравляем от души!\r\nПусть будет смех у нас в квартире\r\nИ все дела — лишь хороши!\r\nПусть рыбалка будет с уловом,\r\nПусть дорога — без помех,\r\nИ в любом пути и слове\r\nЖдёт тебя большой успех!"),

        (Addressee.Father,
            "Пусть, папа, сил хватает\r\nНа всё, что ты задумал сам,\r\nПусть дом теплом сияет,\r\nКак в детстве ты сиял для нас!\r\nСпасибо за плечо и руку,\r\nЗа мудрость, юмор и совет —\r\nПусть счастье не знает разлуки\r\nС тобою много-много лет!"),

        (Addressee.Grandmother,
            "Бабушка, родная наша,\r\nС днём рождения тебя!\r\nПироги твои — всех краше,\r\nВедь печёшь ты их любя!\r\nБудь здорова, бодра духом,\r\nПусть не будет грусти, бед,\r\nНу а мы — внимательным ухом\r\nСлушать будем твой совет!"),

        (Addressee.Grandmother,
            "Пусть годы, бабушка, не старят,\r\nА только мудрости дарят,\r\nПусть внуки чаще в гости ходят\r\nИ радость в дом к тебе приводят!\r\nПусть будет сердце молодым,\r\nА чай — горячим, сладким, с мёдом,\r\nИ пусть с весельем озорным\r\nВстречаешь ты весну за годом!"),

        (Addressee.Grandfather,
            "Дедушка, с днём рождения!\r\nБудь здоров и полон сил,\r\nЧтоб с внуками, с терпением,\r\nТы рыбачил и мастерил!\r\nПусть тебе всегда везёт,\r\nПусть беда обходит дом,\r\nПусть весёлым будет год\r\nИ уютным — каждый день в нём!"),

        (Addressee.Grandfather,
            "Пусть, дед, тебе не знать печали,\r\nПусть сердце будет молодым,\r\nЧтоб внуки в гости прибегали\r\nИ пахло пирогом родным!\r\nМы ценим мудрость и заботу,\r\nТвой добрый юмор и совет —\r\nЖиви же весело, без счёта\r\nСчастливых и спокойных лет!"),

        (Addressee.Child,
            "{name}, с днём рождения!\r\nПусть исполнятся мечты,\r\nБудет торт и угощенье,\r\nШарики, друзья, цветы!\r\nБудь здоровым и весёлым,\r\nУдивляй нас каждый день,\r\nПусть легко даётся школа,\r\nА учиться — вовсе не лень!"),

        (Addressee.Child,
            "Сегодня праздник у тебя,\r\nСвечей на торте целый ряд!\r\n{name}, мы поздравляем, любя,\r\nИ каждый будет счастью рад!\r\nПусть будут игры и подарки,\r\nПусть будет море новых дел,\r\nПусть каждый день — весёлый, яркий,\r\nИ всё, что хочешь, ты успел!"),

        (Addressee.Child,
            "Расти, {name}, большим и смелым,\r\nДобрым, умным и весёлым,\r\nПусть получается всё в деле —\r\nДома, в садике и в школе!\r\nПусть мечты сбываются,\r\nЧудеса случаются,\r\nА друзья и близкие\r\nРядом улыбаются!"),

        (Addressee.Friend,
            "С днём рождения, {name}!\r\nПусть веселье бьёт ключом,\r\nПусть друзья приходят в гости,\r\nНу а грусть — ни при чём!\r\nПусть мечты сбываются,\r\nПланы получаются,\r\nА всё самое хорошее\r\nТолько начинается!"),

        (Addressee.Friend,
            "Тебе, {name}, в твой день рожденья —\r\nУлыбок, встреч и приключений,\r\nЧтоб каждый день был интересен,\r\nЧтоб жизнь звучала, словно песня!\r\nПусть будет рядом тот, кто дорог,\r\nПусть впереди — счастливых сотни дорог,\r\nА мы, как прежде, будем рядом:\r\nДрузья — вот лучшая награда!"),

        (Addressee.Friend,
            "Пусть этот год подарит смело\r\nВсё то, о чём мечтал давно:\r\nЛюбимое и в радость дело,\r\nДрузей, удачу и кино!\r\n{name}, живи легко и ярко,\r\nСмеясь, мечтая и любя,\r\nПусть каждый день, как подарок,\r\nНаходит именно тебя!"),

        (Addressee.Colleague,
            "{name}, с днём рождения!\r\nПусть работа радует,\r\nЦенятся стремления,\r\nПремии — так падают!\r\nПусть идеи сбудутся,\r\nПроекты — получатся,\r\nА заботы — забудутся\r\nВ выходные лучшие!"),

        (Addressee.Colleague,
            "Коллеге — самых тёплых слов,\r\nУспехов, планов, вдохновенья!\r\nПусть будет каждый день готов\r\nДарить приятные мгновенья!\r\nПусть ценят, слышат, уважают,\r\nПусть всё задуманное — в срок,\r\nА дома радостно встречают\r\nТе, кто для сердца дорог!")
    ];

    /// <summary>
    /// Scans All in declaration order and builds a new list on every call, so callers may keep or
    /// change the result. For example, Grandmother gives its two texts in the order they are
    /// declared. An addressee value with no templates in All gives an empty list, not an error.
    /// </summary>
    public static IReadOnlyList<string> For(Addressee addressee)
        => All.Where(p => p.Item1 == addressee).Select(p => p.Item2).ToList();

    /// <summary>
    /// Подставляет имя и возраст в шаблон: <c>{name}</c> и <c>{years}</c> — например «57&#160;лет». Без возраста подставляется «много лет».
    /// </summary>
    public static string Fill(string poem, string name, int? age)
        => poem.Replace("{name}", name)
               .Replace("{years}", age is { } a ? Ru.Years(a) : "много лет")
               .Trim();

    /// <summary>Угадывает обращение по имени и возрасту.</summary>
    public static Addressee Guess(string name, int? age)
    {
        // The relational pattern does not match a null age, so an unknown age falls through to the
        // name check. An age of 13 gives Child and 14 goes on to the name. Any negative age also
        // counts as a child.
        if (age is < 14) return Addressee.Child;

        // Splits only on the space character and drops empty parts, so "  Мария  Иванова" gives
        // "Мария". A tab or other whitespace is not a separator. An empty or all-space name gives
        // "", which later falls to Man.
        var first = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // «а» на конце есть и у мужских имён, поэтому известные их перечисляем отдельно.
        string[] male = ["Никита", "Илья", "Кузьма", "Фома", "Лука", "Саша", "Женя", "Миша", "Дима", "Ваня", "Петя", "Коля", "Паша", "Серёжа", "Лёша", "Вова"];
        // The check is case-sensitive and looks only at lowercase final letters, so "АННА" written
        // in capitals is not seen as feminine. Names of length one are excluded. The male list
        // needs an exact match. For example, "Мария" ends in 'я' and is not on the list, so it is
        // feminine. "Илья" is on the list, so it is not. "Саша" is always treated as male, even
        // though it can be either.
        var feminine = first.Length > 1 && (first.EndsWith('а') || first.EndsWith('я'))
                       && !male.Contains(first);
        // Anything not judged feminine becomes Man, including an empty name. Guess only ever
        // returns Child, Woman or Man, never the family or friend addressees.
        return feminine ? Addressee.Woman : Addressee.Man;
    }

    /// <summary>Имя, к которому обращаются в шаблоне: первое слово.</summary>
    public static string FirstName(string name)
        => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;
}
