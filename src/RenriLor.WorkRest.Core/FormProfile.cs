namespace RenriLor.WorkRest.Core;

/// <summary>
/// Bir grid bloğu — bir form yaprağında (sayfa) bir personel adı altındaki 28/30/31 günlük satırlar.
///
/// <paramref name="FirstDayRow"/> dahil; <paramref name="DayCount"/> kadar satır iner.
/// <paramref name="FirstSlotColumn"/> ilk hücrenin kolonu; <paramref name="ColumnsPerCell"/> bir slotun kapladığı kolon sayısı.
/// </summary>
public sealed record GridProfile(
    string Sheet,
    int FirstDayRow,
    int DayCount,
    int FirstSlotColumn,
    GridGranularity Granularity,
    int ColumnsPerCell = 1);

/// <summary>Bir satırda (slot) yazılabilir bir sembolün kodlanmış hali.</summary>
public sealed record SymbolRule(string Symbol, char Code, string Label);

/// <summary>
/// Form header'ı (üst blok): form girişi öncesi başlık hücrelerinin haritası.
/// Null alan bırakılırsa write o alanı tümüyle atlar.
///
/// <paramref name="PeriodFormat"/> yalnız Period yazarken kullanılır ("MM/yy", "MM/yyyy", …).
/// </summary>
public sealed record FormHeader(
    string? FirstDateCell = null,
    string? CrewNameCell = null,
    string? RankCell = null,
    string? PeriodCell = null,
    string PeriodFormat = "MM/yy");

/// <summary>
/// Bir personelin form modeli. Form değişirse yeni profil gerekir.
/// </summary>
/// <param name="Grids">Onaylanmış gün grid'leri.</param>
/// <param name="Symbols">Bu formun kabul ettiği sembol listesi.</param>
/// <param name="BlankCode">Boş hücre kodu (genelde ' ', boşluk).</param>
/// <param name="UserApproved">True ise profil kullanıcı tarafından onaylanmıştır.</param>
/// <param name="HalfHourSymbol">Form girişinde yarım saatlik dinlenme slotunu işaretleyen sembol;
/// boş bırakılırsa (null/empty) bu slotta sembol beklenmez.</param>
public sealed record FormProfile(
    string Id,
    string Name,
    string TemplateSha256,
    IReadOnlyList<GridProfile> Grids,
    IReadOnlyList<SymbolRule> Symbols,
    char BlankCode,
    bool UserApproved,
    string? HalfHourSymbol = null,
    FormHeader? Header = null);

/// <summary>
/// Tek hücre yazım talimatı. <see cref="Write"/> true ise <see cref="Text"/> yaprağa yazılır;
/// false ise o hücreye dokunulmaz.
/// </summary>
public sealed record CellWrite(bool Write, string Text = "");
