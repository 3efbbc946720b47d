/*
 * Keeps the interface language and turns Russian interface phrases into one of five other
 * languages. LoadLanguage sets the shared Code field from a saved file, and both Translate and
 * TranslateFrom read Code on every call. Phrases live in two tables. Extra has one row per phrase,
 * with a column for each entry of Codes. Sources holds the Russian phrases, and Data holds a
 * parallel array for each non-Russian code. Results depend on Code at the moment of the call, so
 * LoadLanguage must run before the first Translate if the saved choice is to apply.
 */
using System;
using System.IO;
namespace Automation {
/// <summary>
/// Static only: all state is the Code field plus read-only tables, shared by every caller in the
/// process.
/// </summary>
internal static class Localizer {
/// <summary>
/// Reads the saved language code and applies it only if it is one of Codes. A missing file,
/// unreadable text or an unknown code leaves Code as it was, "ru" by default.
/// </summary>
public static void LoadLanguage() {
// IOException and UnauthorizedAccessException are swallowed so startup goes on with the current
// language. Any other exception type still propagates to the caller.
try {
if (System.IO.File.Exists(FilePath)) {
// Trim removes a trailing newline or spaces, so a file holding "en\r\n" still matches "en".
string savedCode = System.IO.File.ReadAllText(FilePath).Trim();
// The match is exact and case-sensitive: "EN" or "english" is rejected. This check is what keeps
// Code among Codes, which Translate and TranslateFrom rely on for their column lookups.
if (System.Array.IndexOf<string>(Codes, savedCode) >= 0) {
Code = savedCode;
}
}
} catch (System.IO.IOException) {
} catch (System.UnauthorizedAccessException) {
}
}
/// <summary>
/// Each key is the Russian phrase, and each value has one entry per code in Codes order (ru, en,
/// uk, de, fr, es), so column 0 repeats the key. Adding a language to Codes means adding a column
/// to every row here, or the column lookups in Translate and TranslateFrom will run past the array.
/// Unlike Sources and Data, these rows are only matched whole, never as substrings.
/// </summary>
private static readonly System.Collections.Generic.Dictionary<string, string[]> Extra = new System.Collections.Generic.Dictionary<string, string[]> {
["Расположение значков оверлея"] = new string[] { "Расположение значков оверлея", "Overlay icon position", "Розташування піктограм оверлею", "Symbolposition im Overlay", "Position des icônes de l’overlay", "Posición de los iconos de la superposición" },
["Справа"] = new string[] { "Справа", "Right", "Праворуч", "Rechts", "À droite", "Derecha" },
["Слева"] = new string[] { "Слева", "Left", "Ліворуч", "Links", "À gauche", "Izquierda" },
["Сверху"] = new string[] { "Сверху", "Top", "Зверху", "Oben", "En haut", "Arriba" },
["Размер значков оверлея"] = new string[] { "Размер значков оверлея", "Overlay icon size", "Розмір піктограм оверлею", "Symbolgröße im Overlay", "Taille des icônes de l’overlay", "Tamaño de los iconos de la superposición" },
["Прозрачность значков оверлея"] = new string[] { "Прозрачность значков оверлея", "Overlay icon transparency", "Прозорість піктограм оверлею", "Symboltransparenz im Overlay", "Transparence des icônes de l’overlay", "Transparencia de los iconos de la superposición" },
["Отслеживать ревнанты экспедиции"] = new string[] { "Отслеживать ревнанты экспедиции", "Track Expedition remnants", "Відстежувати ревнанти експедиції", "Expeditionsüberreste verfolgen", "Suivre les vestiges d’expédition", "Seguir los vestigios de expedición" },
["Опознавать Плитки Предтеч"] = new string[] { "Опознавать Плитки Предтеч", "Recognise Precursor Tablets", "Розпізнавати плитки Предтеч", "Vorläufertafeln erkennen", "Reconnaître les tablettes des Précurseurs", "Reconocer las tablillas precursoras" },
["Ритуал: оценка наград"] = new string[] { "Ритуал: оценка наград", "Ritual: evaluating rewards", "Ритуал: оцінка нагород", "Ritual: Belohnungen bewerten", "Rituel : évaluation des récompenses", "Ritual: valorando recompensas" },
["Уберите курсор с награды ритуала для оценки"] = new string[] { "Уберите курсор с награды ритуала для оценки", "Move the cursor away from Ritual rewards to evaluate", "Відведіть курсор від нагороди ритуалу для оцінки", "Mauszeiger zum Bewerten von Ritualbelohnungen wegbewegen", "Éloignez le curseur des récompenses du Rituel pour les évaluer", "Aparta el cursor de las recompensas del Ritual para valorarlas" },
["Отслеживать Ритуал"] = new string[] { "Отслеживать Ритуал", "Track Ritual", "Відстежувати Ритуал", "Ritual verfolgen", "Suivre le Rituel", "Seguir el Ritual" },
["Язык подсказок Ритуала"] = new string[] { "Язык подсказок Ритуала", "Ritual tooltip language", "Мова підказок Ритуалу", "Sprache der Ritual-Tooltips", "Langue des infobulles du Rituel", "Idioma de las descripciones del Ritual" },
["Авто (язык игры)"] = new string[] { "Авто (язык игры)", "Auto (game language)", "Авто (мова гри)", "Auto (Spielsprache)", "Auto (langue du jeu)", "Auto (idioma del juego)" },
["Трекер тайника"] = new string[] { "Трекер тайника", "Stash tracker", "Трекер сховища", "Truhen-Tracker", "Suivi de réserve", "Registro del alijo" },
["Калькулятор крафта"] = new string[] { "Калькулятор крафта", "Craft tracker", "Калькулятор крафту", "Crafting-Tracker", "Suivi de fabrication", "Registro de fabricación" },
["Группы"] = new string[] { "Группы", "Groups", "Групи", "Gruppen", "Groupes", "Grupos" },
["Записи"] = new string[] { "Записи", "Records", "Записи", "Einträge", "Entrées", "Registros" },
["ВСЕГО ПОТРАЧЕНО"] = new string[] { "ВСЕГО ПОТРАЧЕНО", "TOTAL SPENT", "УСЬОГО ВИТРАЧЕНО", "GESAMTAUSGABEN", "TOTAL DÉPENSÉ", "TOTAL GASTADO" },
["ПОТРАЧЕНО НА ЗАПИСЬ"] = new string[] { "ПОТРАЧЕНО НА ЗАПИСЬ", "SPENT ON RECORD", "ВИТРАЧЕНО НА ЗАПИС", "AUSGABEN DES EINTRAGS", "DÉPENSÉ POUR L’ENTRÉE", "GASTADO EN EL REGISTRO" },
["Расходов пока нет"] = new string[] { "Расходов пока нет", "No expenses yet", "Витрат поки немає", "Noch keine Ausgaben", "Aucune dépense pour l’instant", "Aún no hay gastos" },
["Добавьте группу с помощью +"] = new string[] { "Добавьте группу с помощью +", "Use + to add a group", "Додайте групу через +", "Mit + eine Gruppe hinzufügen", "Utilisez + pour ajouter un groupe", "Usa + para añadir un grupo" },
["Выберите группу"] = new string[] { "Выберите группу", "Select a group", "Виберіть групу", "Gruppe auswählen", "Sélectionnez un groupe", "Selecciona un grupo" },
["Добавьте запись с помощью +"] = new string[] { "Добавьте запись с помощью +", "Use + to add a record", "Додайте запис через +", "Mit + einen Eintrag hinzufügen", "Utilisez + pour ajouter une entrée", "Usa + para añadir un registro" },
["Добавить расход"] = new string[] { "Добавить расход", "Add expense", "Додати витрату", "Ausgabe hinzufügen", "Ajouter une dépense", "Añadir gasto" },
["Валюта"] = new string[] { "Валюта", "Currency", "Валюта", "Währung", "Devise", "Moneda" },
["Количество"] = new string[] { "Количество", "Quantity", "Кількість", "Menge", "Quantité", "Cantidad" },
["Повторить"] = new string[] { "Повторить", "Retry", "Повторити", "Erneut versuchen", "Réessayer", "Reintentar" },
["Переименовать"] = new string[] { "Переименовать", "Rename", "Перейменувати", "Umbenennen", "Renommer", "Cambiar nombre" },
["Удалить"] = new string[] { "Удалить", "Delete", "Видалити", "Löschen", "Supprimer", "Eliminar" },
["Добавить группу"] = new string[] { "Добавить группу", "Add group", "Додати групу", "Gruppe hinzufügen", "Ajouter un groupe", "Añadir grupo" },
["Добавить запись"] = new string[] { "Добавить запись", "Add record", "Додати запис", "Eintrag hinzufügen", "Ajouter une entrée", "Añadir registro" },
["Развернуть записи"] = new string[] { "Развернуть записи", "Expand records", "Розгорнути записи", "Einträge einblenden", "Développer les entrées", "Expandir registros" },
["Свернуть записи"] = new string[] { "Свернуть записи", "Collapse records", "Згорнути записи", "Einträge ausblenden", "Réduire les entrées", "Contraer registros" },
["Начать учёт"] = new string[] { "Начать учёт", "Start tracking", "Почати облік", "Erfassung starten", "Démarrer le suivi", "Iniciar seguimiento" },
["Остановить учёт"] = new string[] { "Остановить учёт", "Stop tracking", "Зупинити облік", "Erfassung stoppen", "Arrêter le suivi", "Detener seguimiento" },
["Удалить запись"] = new string[] { "Удалить запись", "Delete record", "Видалити запис", "Eintrag löschen", "Supprimer l’entrée", "Eliminar registro" },
["Удалить группу"] = new string[] { "Удалить группу", "Delete group", "Видалити групу", "Gruppe löschen", "Supprimer le groupe", "Eliminar grupo" },
["Переименовать запись"] = new string[] { "Переименовать запись", "Rename record", "Перейменувати запис", "Eintrag umbenennen", "Renommer l’entrée", "Cambiar nombre del registro" },
["Переименовать группу"] = new string[] { "Переименовать группу", "Rename group", "Перейменувати групу", "Gruppe umbenennen", "Renommer le groupe", "Cambiar nombre del grupo" },
["Записи группы и их расходы будут удалены."] = new string[] { "Записи группы и их расходы будут удалены.", "The group's records and their expenses will be deleted.", "Записи групи та їхні витрати буде видалено.", "Die Einträge der Gruppe und ihre Ausgaben werden gelöscht.", "Les entrées du groupe et leurs dépenses seront supprimées.", "Se eliminarán los registros del grupo y sus gastos." },
["Расходы записи будут удалены."] = new string[] { "Расходы записи будут удалены.", "This record's expenses will be deleted.", "Витрати запису буде видалено.", "Die Ausgaben dieses Eintrags werden gelöscht.", "Les dépenses de cette entrée seront supprimées.", "Se eliminarán los gastos de este registro." },
["Название"] = new string[] { "Название", "Name", "Назва", "Name", "Nom", "Nombre" },
["Отмена"] = new string[] { "Отмена", "Cancel", "Скасувати", "Abbrechen", "Annuler", "Cancelar" },
["Ошибка базы крафта"] = new string[] { "Ошибка базы крафта", "Craft database error", "Помилка бази крафту", "Crafting-Datenbankfehler", "Erreur de la base de fabrication", "Error de la base de fabricación" },
["Загрузка…"] = new string[] { "Загрузка…", "Loading…", "Завантаження…", "Wird geladen…", "Chargement…", "Cargando…" },
["Сохранение…"] = new string[] { "Сохранение…", "Saving…", "Збереження…", "Wird gespeichert…", "Enregistrement…", "Guardando…" },
["Ручной учёт"] = new string[] { "Ручной учёт", "Manual tracking", "Ручний облік", "Manuelle Erfassung", "Suivi manuel", "Seguimiento manual" },
["Учёт по остатку"] = new string[] { "Учёт по остатку", "Stack tracking", "Облік за залишком", "Stapelerfassung", "Suivi du stock", "Seguimiento de pilas" },
["Считываю исходный стак"] = new string[] { "Считываю исходный стак", "Reading source stack", "Зчитування початкового стака", "Quellstapel wird gelesen", "Lecture de la pile source", "Leyendo la pila inicial" },
["Сверяю остаток"] = new string[] { "Сверяю остаток", "Checking remaining stack", "Перевірка залишку", "Restmenge wird geprüft", "Vérification du reste", "Comprobando la cantidad restante" },
["Исходный стак вне захвата"] = new string[] { "Исходный стак вне захвата", "Source stack outside capture", "Початковий стак поза захопленням", "Quellstapel außerhalb des Aufnahmebereichs", "Pile source hors capture", "Pila inicial fuera de captura" },
["Ошибка захвата стака"] = new string[] { "Ошибка захвата стака", "Stack capture failed", "Помилка захоплення стака", "Stapelerfassung fehlgeschlagen", "Échec de la capture de la pile", "Error al capturar la pila" },
["Выберите стак правым кликом"] = new string[] { "Выберите стак правым кликом", "Right-click a currency stack", "Виберіть стак правою кнопкою", "Währungsstapel rechts anklicken", "Clic droit sur une pile de devises", "Haz clic derecho en una pila" },
["Считан исходный стак"] = new string[] { "Считан исходный стак", "Source stack read", "Початковий стак зчитано", "Quellstapel erkannt", "Pile source lue", "Pila de origen leída" },
["Количество не распознано"] = new string[] { "Количество не распознано", "Stack size unreadable", "Кількість не розпізнано", "Stapelmenge nicht erkannt", "Quantité illisible", "Cantidad ilegible" },
["Стак под курсором не распознан"] = new string[] { "Стак под курсором не распознан", "Stack at cursor unreadable", "Стак під курсором не розпізнано", "Stapel unter dem Mauszeiger nicht erkannt", "Pile sous le curseur illisible", "Pila bajo el cursor ilegible" },
["Учтён расход"] = new string[] { "Учтён расход", "Expense recorded", "Витрату враховано", "Ausgabe erfasst", "Dépense enregistrée", "Gasto registrado" },
["Остаток не распознан"] = new string[] { "Остаток не распознан", "Remaining stack unreadable", "Залишок не розпізнано", "Restmenge nicht erkannt", "Quantité restante illisible", "Cantidad restante ilegible" },
["Расход не подтверждён"] = new string[] { "Расход не подтверждён", "No verified spend", "Витрату не підтверджено", "Keine bestätigte Ausgabe", "Aucune dépense confirmée", "Gasto sin confirmar" },
["Нажмите ▶ для учёта по остатку валюты"] = new string[] { "Нажмите ▶ для учёта по остатку валюты", "Press ▶ to track stack decreases", "Натисніть ▶ для обліку залишку валюти", "▶ drücken, um Stapeländerungen zu erfassen", "Cliquez sur ▶ pour suivre les baisses de stock", "Pulsa ▶ para registrar el consumo de pilas" },
["Учёт по кликам недоступен"] = new string[] { "Учёт по кликам недоступен", "Click tracking unavailable", "Облік за кліками недоступний", "Klickerfassung nicht verfügbar", "Suivi par clic indisponible", "Seguimiento por clic no disponible" },
["уровень неизвестен"] = new string[] { "уровень неизвестен", "tier unknown", "рівень невідомий", "Stufe unbekannt", "palier inconnu", "nivel desconocido" },
["Ручной учёт · Нажмите ▶ у записи, чтобы начать"] = new string[] { "Ручной учёт · Нажмите ▶ у записи, чтобы начать", "Manual tracking · Press ▶ on a record to start", "Ручний облік · Натисніть ▶ біля запису, щоб почати", "Manuelle Erfassung · Zum Starten ▶ am Eintrag drücken", "Suivi manuel · Cliquez sur ▶ dans une entrée", "Seguimiento manual · Pulsa ▶ en un registro para empezar" },
["Оценка тайника"] = new string[] { "Оценка тайника", "Stash valuation", "Оцінка сховища", "Truhenbewertung", "Évaluation de la réserve", "Valoración del alijo" },
["Считать прибыль в фоне"] = new string[] { "Считать прибыль в фоне", "Track profit in the background", "Рахувати прибуток у фоні", "Gewinn im Hintergrund erfassen", "Calculer les gains en arrière-plan", "Calcular ganancias en segundo plano" },
["Лига"] = new string[] { "Лига", "League", "Ліга", "Liga", "Ligue", "Liga" },
["Валюта оценки"] = new string[] { "Валюта оценки", "Valuation currency", "Валюта оцінки", "Bewertungswährung", "Devise d’évaluation", "Moneda de valoración" },
["Адаптивная"] = new string[] { "Адаптивная", "Adaptive", "Адаптивна", "Adaptiv", "Adaptative", "Adaptativa" },
["Не удалось обновить настройки трекера."] = new string[] { "Не удалось обновить настройки трекера.", "Could not update stash settings.", "Не вдалося оновити налаштування трекера.", "Tracker-Einstellungen konnten nicht aktualisiert werden.", "Impossible de mettre à jour les paramètres du suivi.", "No se pudo actualizar la configuración del registro." },
["Только просмотр: клики сквозь окно"] = new string[] { "Только просмотр: клики сквозь окно", "View only: click through window", "Лише перегляд: кліки крізь вікно", "Nur ansehen: Klicks durch das Fenster", "Lecture seule : clics à travers la fenêtre", "Solo ver: clics a través de la ventana" },
["Только просмотр • "] = new string[] { "Только просмотр • ", "View only • ", "Лише перегляд • ", "Nur ansehen • ", "Lecture seule • ", "Solo ver • " }
};
/// <summary>
/// Returns the phrase for the current Code given its Russian text. Extra is checked first, then the
/// Sources/Data pair. Keys found in neither table come back unchanged, so unknown text is shown as
/// is.
/// </summary>
public static string Translate(string key) {
string[] translations;
if (Extra.TryGetValue(key, out translations)) {
// The column is the position of Code in Codes. For example, Translate("Слева") with Code "fr"
// takes column 4 and returns "À gauche". A Code outside Codes would give -1 here and throw.
return translations[System.Array.IndexOf<string>(Codes, Code)];
}
// Sources is searched linearly with an exact, case-sensitive match, so a key with extra spaces or
// a different case is not found.
int index = System.Array.IndexOf<string>(Sources, key);
// Data has no "ru" entry. With Code "ru", every Sources key falls through here and is returned as
// the Russian text itself.
if (index < 0 || !Data.TryGetValue(Code, out translations)) {
return key;
}
// Sources and Data arrays are parallel. Translate("Настройки") with Code "de" finds index 3 and
// returns Data["de"][3], "Einstellungen".
return translations[index];
}
/// <summary>
/// Converts text already rendered in fromCode into the current Code. It tries three steps in order:
/// an exact match in Extra, an exact match in the Sources/Data tables, then phrase-by-phrase
/// substitution inside longer text. fromCode must be one of Codes, or the Extra column lookup
/// throws.
/// </summary>
public static string TranslateFrom(string text, string fromCode) {
// Null and empty strings are returned as given, before any table access.
if (string.IsNullOrEmpty(text)) {
return text;
}
// The first Extra row whose fromCode column equals the text wins. Rows that share a translation in
// fromCode resolve in the dictionary's enumeration order.
foreach (System.Collections.Generic.KeyValuePair<string, string[]> entry in Extra) {
// The column index for fromCode is recomputed for every row. Each row has the same column count,
// so the same index applies to all of them.
if (text == entry.Value[System.Array.IndexOf<string>(Codes, fromCode)]) {
return entry.Value[System.Array.IndexOf<string>(Codes, Code)];
}
}
// "ru" maps to Sources because Data has no Russian column. For any other fromCode, Data[fromCode]
// throws KeyNotFoundException if the code is absent.
string[] source = fromCode == "ru" ? Sources : Data[fromCode];
// The same choice applies to the target side. With fromCode equal to Code, a matched phrase maps
// to itself.
string[] target = Code == "ru" ? Sources : Data[Code];
// A whole-string match returns the translated phrase directly and skips the substitution pass
// below.
for (int num = 0; num < source.Length; num++) {
if (text == source[num]) {
return target[num];
}
}
// The substitution pass builds a list of indices into source so they can be reordered without
// disturbing the parallel source/target arrays.
System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>();
for (int index = 0; index < source.Length; index++) {
order.Add(index);
}
// Sorts by descending source length so longer phrases are replaced before shorter ones they
// contain. In Russian, "Страница не загрузилась. Проверьте интернет и нажмите ↻. Код: " is longer
// than the same sentence without "Код: ". Text such as that first phrase followed by "404" is
// therefore replaced as the "Код" version, not split. List.Sort is not stable, so phrases of equal
// length have no fixed order.
order.Sort((int x, int y) => source[y].Length.CompareTo(source[x].Length));
// Holds the target phrase for each marker. A marker's number is its position in this list.
System.Collections.Generic.List<string> replacements = new System.Collections.Generic.List<string>();
foreach (int index in order) {
if (text.Contains(source[index])) {
string marker = "\u0001" + replacements.Count + "\u0002";
// Replace changes every occurrence of the phrase. A phrase that appears several times uses one
// marker and one replacements entry.
text = text.Replace(source[index], marker);
replacements.Add(target[index]);
}
}
// Markers are restored in the order they were created, putting each translated phrase back in
// place. Text between matched phrases, such as numbers or error codes, is left untouched.
for (int i = 0; i < replacements.Count; i++) {
text = text.Replace("\u0001" + i + "\u0002", replacements[i]);
}
// If nothing matched, the text comes back exactly as it arrived.
return text;
}
/// <summary>
/// Russian source phrases. The index of each one is shared with every Data array, so entries must
/// be added or removed at the same position in all of them. Several entries are fragments that end
/// in ": " or "(0x" or start with a space. They are joined with other text in a full message, and
/// TranslateFrom's substitution pass can still translate that message.
/// </summary>
private static readonly string[] Sources = new string[] { "Оверлей", "Торговля PoE 2", "Билды PoE 2", "Настройки", "В браузере", "Без рекламы: вкл", "Запуск встроенного браузера…", "Подключение…", "Не удалось включить переключение сайтов. Код Windows: ", "Открыть", "Выйти", "Сочетание занято другой программой. Выберите другое.", "Windows запретила регистрацию горячей клавиши. Проверьте ограничения запуска приложения.", "Не удалось зарегистрировать сочетание. Код Windows: ", "НАСТРОЙКИ ОВЕРЛЕЯ", "Горячие клавиши оверлея", "Показать / скрыть оверлей из игры", "Следующий сайт в оверлее (по кругу)", "Окно в оверлее", "Прозрачность: ", "Сохранить", "Запустите приложение перед игрой. Первое нажатие открывает оверлей, повторное скрывает его. Страницы и фильтры остаются открытыми.\n\nДля игры выберите «Окно без рамки» или оконный режим.\n\nПеретаскивание — за PoE HUB, изменение размера — за нижний правый угол. Закрытие приложения отключает горячую клавишу. Значок в трее позволяет снова открыть окно.", "Вернуться к сайтам", "Выберите Ctrl, Alt или Shift и основную клавишу.", "Выберите сочетание для переключения сайтов.", "Для вызова и переключения выберите разные сочетания.", "Переключение сайтов: сочетание недоступно. Код Windows: ", " Прежнее сочетание продолжает работать.", "Сохранено: ", " — показать / скрыть оверлей.", "Вызов горячей клавишей выключен.", "горячая клавиша выкл", "Сочетание применено, но настройку сохранить не удалось: ", "Не удалось сохранить настройку: ", "Страница не загрузилась. Проверьте интернет и нажмите ↻. Код: ", "Не удалось запустить WebView2 (0x", ").\nУстановите Microsoft Edge WebView2 Runtime и запустите приложение снова.", "Ошибка запуска браузера", "Фильтр: запуск…", "Фильтр: ошибка", "Без рекламы: выкл", "Страница не загрузилась. Проверьте интернет и нажмите ↻. ", "Неофициальное приложение • ", "Горячая клавиша недоступна — откройте «Настройки».", "Язык приложения" };
/// <summary>
/// One array per non-Russian code, each the same length as Sources and in the same order. A missing
/// or extra entry shifts every later translation for that language. These are the only rows that
/// TranslateFrom matches inside longer text.
/// </summary>
private static readonly System.Collections.Generic.Dictionary<string, string[]> Data = new System.Collections.Generic.Dictionary<string, string[]> {
["en"] = new string[] { "Overlay", "PoE 2 Trade", "PoE 2 Builds", "Settings", "Open in browser", "Ad blocking: on", "Starting browser…", "Connecting…", "Could not enable site switching. Windows code: ", "Open", "Exit", "Shortcut is used by another app. Choose another.", "Windows denied hotkey registration. Check how the app is launched.", "Could not register shortcut. Windows code: ", "OVERLAY SETTINGS", "Overlay hotkeys", "Show / hide overlay from game", "Next overlay site (cycle)", "Site shown in overlay", "Transparency: ", "Save", "Start the app before playing. Press the shortcut to show or hide the overlay. Pages and filters stay open.\n\nUse borderless fullscreen or windowed mode.\n\nDrag by PoE HUB; resize from the bottom-right corner. Closing the app disables hotkeys. Use the tray icon to reopen the window.", "Back to sites", "Choose Ctrl, Alt or Shift and a main key.", "Choose a shortcut to switch sites.", "Use different shortcuts for showing and switching.", "Site switching: shortcut unavailable. Windows code: ", " The previous shortcut still works.", "Saved: ", " — show / hide overlay.", "Hotkey activation disabled.", "hotkeys off", "Shortcut applied, but could not save settings: ", "Could not save settings: ", "Page failed to load. Check your internet and press ↻. Code: ", "Could not start WebView2 (0x", ").\nInstall Microsoft Edge WebView2 Runtime and restart the app.", "Browser startup failed", "Filter: starting…", "Filter: error", "Ad blocking: off", "Page failed to load. Check your internet and press ↻. ", "Unofficial app • ", "Hotkey unavailable — open Settings.", "App language" },
["de"] = new string[] { "Overlay", "PoE 2 Handel", "PoE 2 Builds", "Einstellungen", "Im Browser", "Werbeblocker: an", "Browser wird gestartet…", "Verbindung…", "Seitenwechsel nicht aktiviert. Windows-Code: ", "Öffnen", "Beenden", "Tastenkombination bereits belegt. Bitte eine andere wählen.", "Windows hat die Registrierung der Tastenkombination verweigert. Startbedingungen prüfen.", "Tastenkombination nicht registriert. Windows-Code: ", "OVERLAY-EINSTELLUNGEN", "Overlay-Tastenkombinationen", "Overlay im Spiel ein-/ausblenden", "Nächste Overlay-Seite (zyklisch)", "Seite im Overlay", "Transparenz: ", "Speichern", "App vor dem Spielen starten. Die Tastenkombination blendet das Overlay ein oder aus. Seiten und Filter bleiben geöffnet.\n\nRandloses Vollbild oder Fenstermodus verwenden.\n\nAn PoE HUB verschieben; unten rechts die Größe ändern. Beim Beenden werden Tastenkombinationen deaktiviert. Über das Taskleistensymbol lässt sich das Fenster wieder öffnen.", "Zurück zu Seiten", "Ctrl, Alt oder Shift und eine Haupttaste wählen.", "Tastenkombination für den Seitenwechsel wählen.", "Unterschiedliche Kombinationen für Aufruf und Wechsel wählen.", "Seitenwechsel: Kombination nicht verfügbar. Windows-Code: ", " Die bisherige Kombination funktioniert weiter.", "Gespeichert: ", " — Overlay ein-/ausblenden.", "Aufruf per Tastenkombination deaktiviert.", "Tastenkürzel aus", "Kombination angewendet, Einstellungen nicht gespeichert: ", "Einstellungen nicht gespeichert: ", "Seite nicht geladen. Internet prüfen und ↻ drücken. Code: ", "WebView2 konnte nicht starten (0x", ").\nMicrosoft Edge WebView2 Runtime installieren und App neu starten.", "Browserstart fehlgeschlagen", "Filter startet…", "Filterfehler", "Werbeblocker: aus", "Seite nicht geladen. Internet prüfen und ↻ drücken. ", "Inoffizielle App • ", "Tastenkombination nicht verfügbar — Einstellungen öffnen.", "Sprache der App" },
["fr"] = new string[] { "Overlay", "Commerce PoE 2", "Builds PoE 2", "Paramètres", "Navigateur", "Blocage pub : oui", "Démarrage du navigateur…", "Connexion…", "Changement de site indisponible. Code Windows : ", "Ouvrir", "Quitter", "Raccourci déjà utilisé. Choisissez-en un autre.", "Windows a refusé le raccourci global. Vérifiez les conditions de lancement.", "Impossible de créer le raccourci. Code Windows : ", "PARAMÈTRES OVERLAY", "Raccourcis de l’overlay", "Afficher / masquer l’overlay en jeu", "Site suivant (en boucle)", "Site affiché dans l’overlay", "Transparence : ", "Enregistrer", "Lancez l’application avant de jouer. Le raccourci affiche ou masque l’overlay. Les pages et filtres restent ouverts.\n\nUtilisez le plein écran sans bordure ou le mode fenêtré.\n\nDéplacez la fenêtre par PoE HUB et redimensionnez-la depuis le coin inférieur droit. Quitter désactive les raccourcis. L’icône de notification permet de rouvrir la fenêtre.", "Retour aux sites", "Choisissez Ctrl, Alt ou Shift et une touche principale.", "Choisissez un raccourci pour changer de site.", "Utilisez des raccourcis différents pour l’affichage et le changement.", "Changement de site : raccourci indisponible. Code Windows : ", " Le raccourci précédent reste actif.", "Enregistré : ", " — afficher / masquer l’overlay.", "Raccourci d’affichage désactivé.", "raccourcis désactivés", "Raccourci appliqué, mais paramètres non enregistrés : ", "Impossible d’enregistrer les paramètres : ", "Page non chargée. Vérifiez Internet et appuyez sur ↻. Code : ", "Impossible de démarrer WebView2 (0x", ").\nInstallez Microsoft Edge WebView2 Runtime puis relancez l’application.", "Échec du démarrage du navigateur", "Démarrage du filtre…", "Erreur du filtre", "Blocage pub : non", "Page non chargée. Vérifiez Internet et appuyez sur ↻. ", "Application non officielle • ", "Raccourci indisponible — ouvrez les paramètres.", "Langue de l’application" },
["es"] = new string[] { "Overlay", "Comercio PoE 2", "Builds PoE 2", "Ajustes", "Navegador", "Bloquear ads: sí", "Iniciando navegador…", "Conectando…", "No se pudo activar el cambio de sitio. Código Windows: ", "Abrir", "Salir", "Otro programa usa este atajo. Elige otro.", "Windows denegó el registro del atajo. Revisa cómo se inicia la aplicación.", "No se pudo registrar el atajo. Código Windows: ", "AJUSTES DEL OVERLAY", "Atajos del overlay", "Mostrar / ocultar el overlay en el juego", "Siguiente sitio (en ciclo)", "Sitio mostrado en el overlay", "Transparencia: ", "Guardar", "Inicia la aplicación antes de jugar. El atajo muestra u oculta el overlay. Las páginas y los filtros permanecen abiertos.\n\nUsa pantalla completa sin bordes o modo ventana.\n\nArrastra desde PoE HUB y cambia el tamaño desde la esquina inferior derecha. Cerrar la aplicación desactiva los atajos. Usa el icono de la bandeja para volver a abrirla.", "Volver a los sitios", "Elige Ctrl, Alt o Shift y una tecla principal.", "Elige un atajo para cambiar de sitio.", "Usa atajos diferentes para mostrar y cambiar.", "Cambio de sitio: atajo no disponible. Código Windows: ", " El atajo anterior sigue activo.", "Guardado: ", " — mostrar / ocultar el overlay.", "Atajo de activación deshabilitado.", "atajos desactivados", "Atajo aplicado, pero no se guardaron los ajustes: ", "No se pudieron guardar los ajustes: ", "No se cargó la página. Revisa Internet y pulsa ↻. Código: ", "No se pudo iniciar WebView2 (0x", ").\nInstala Microsoft Edge WebView2 Runtime y reinicia la aplicación.", "Error al iniciar el navegador", "Iniciando filtro…", "Error del filtro", "Bloquear ads: no", "No se cargó la página. Revisa Internet y pulsa ↻. ", "Aplicación no oficial • ", "Atajo no disponible — abre Ajustes.", "Idioma de la aplicación" },
["uk"] = new string[] { "Оверлей", "Торгівля PoE 2", "Білди PoE 2", "Налаштування", "У браузері", "Без реклами: увімк", "Запуск браузера…", "Підключення…", "Не вдалося ввімкнути перемикання сайтів. Код Windows: ", "Відкрити", "Вийти", "Поєднання зайняте іншою програмою. Виберіть інше.", "Windows заборонила реєстрацію гарячої клавіші. Перевірте умови запуску.", "Не вдалося зареєструвати поєднання. Код Windows: ", "НАЛАШТУВАННЯ ОВЕРЛЕЮ", "Гарячі клавіші оверлею", "Показати / сховати оверлей у грі", "Наступний сайт в оверлеї (по колу)", "Сайт в оверлеї", "Прозорість: ", "Зберегти", "Запустіть програму перед грою. Поєднання показує або приховує оверлей. Сторінки й фільтри залишаються відкритими.\n\nВиберіть режим без рамки або віконний режим.\n\nПеретягуйте за PoE HUB, змінюйте розмір за нижній правий кут. Закриття програми вимикає гарячі клавіші. Значок у треї дозволяє знову відкрити вікно.", "Повернутися до сайтів", "Виберіть Ctrl, Alt або Shift та основну клавішу.", "Виберіть поєднання для перемикання сайтів.", "Для виклику й перемикання виберіть різні поєднання.", "Перемикання сайтів: поєднання недоступне. Код Windows: ", " Попереднє поєднання продовжує працювати.", "Збережено: ", " — показати / сховати оверлей.", "Виклик гарячою клавішею вимкнено.", "гарячі клавіші вимк", "Поєднання застосовано, але налаштування не збережено: ", "Не вдалося зберегти налаштування: ", "Сторінка не завантажилася. Перевірте інтернет і натисніть ↻. Код: ", "Не вдалося запустити WebView2 (0x", ").\nВстановіть Microsoft Edge WebView2 Runtime та перезапустіть програму.", "Помилка запуску браузера", "Запуск фільтра…", "Помилка фільтра", "Без реклами: вимк", "Сторінка не завантажилася. Перевірте інтернет і натисніть ↻. ", "Неофіційний застосунок • ", "Гаряча клавіша недоступна — відкрийте налаштування.", "Мова програми" }
};
/// <summary>
/// Current language, shared by every lookup. It defaults to "ru", and LoadLanguage overwrites it
/// only with a value from Codes. Any other value assigned directly breaks the Extra column lookups
/// in Translate and TranslateFrom.
/// </summary>
public static string Code = "ru";
/// <summary>
/// The order here fixes the column order of every Extra row. The same order pairs each code with
/// its display name in Names.
/// </summary>
public static readonly string[] Codes = new string[] { "ru", "en", "uk", "de", "fr", "es" };
/// <summary>
/// Display names parallel to Codes by index. They are written in their own language, so they stay
/// the same whatever Code is.
/// </summary>
public static readonly string[] Names = new string[] { "Русский", "English", "Українська", "Deutsch", "Français", "Español" };
/// <summary>
/// Resolved under the user's LocalApplicationData folder, in a PoEHub subfolder. The file holds
/// just the language code as plain text.
/// </summary>
public static readonly string FilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PoEHub", "language.txt");
}
}
