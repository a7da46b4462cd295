using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ForeverLauncher
{
    /// <summary>
    /// Every text the launcher shows, in English, Spanish, Russian and German. The choice is kept
    /// the way Settings keeps its values: one small file under Settings.Dir.
    /// </summary>
    public static class Localization
    {
        static readonly string[] Langs = { "en", "es", "ru", "de" };

        /// <summary>Two-letter code of the language in use.</summary>
        public static string Lang = "en";

        static string LangFile { get { return Path.Combine(Settings.Dir, "lang.txt"); } }

        /// <summary>The saved choice, else the system's UI language, else English.</summary>
        public static void Load()
        {
            string saved;
            try { saved = File.ReadAllText(LangFile).Trim(); } catch { saved = null; }
            string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Lang = Array.IndexOf(Langs, saved) >= 0 ? saved : Array.IndexOf(Langs, system) >= 0 ? system : "en";
        }

        public static void Save()
        {
            try { Directory.CreateDirectory(Settings.Dir); File.WriteAllText(LangFile, Lang); } catch { }
        }

        /// <summary>The text in Lang, else the English one, else the key itself; args fill its
        /// placeholders.</summary>
        public static string Get(string key, params object[] args)
        {
            string[] texts;
            int i = Array.IndexOf(Langs, Lang);
            string text = !Texts.TryGetValue(key, out texts) ? key : i >= 0 && texts[i] != null ? texts[i] : texts[0];
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        // en, es, ru, de
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "app.already", new[] { "The launcher is already running.", "El launcher ya se está ejecutando.", "Лаунчер уже запущен.", "Der Launcher läuft bereits." } },
            { "app.crash", new[] { "The launcher hit an unexpected error and has to close. Details were saved to:\n{0}", "El launcher sufrió un error inesperado y debe cerrarse. Los detalles se guardaron en:\n{0}", "В лаунчере произошла непредвиденная ошибка, он будет закрыт. Подробности сохранены в:\n{0}", "Der Launcher hatte einen unerwarteten Fehler und muss schließen. Details wurden gespeichert in:\n{0}" } },
            { "app.renderfail", new[] { "Graphics rendering failed. The launcher will use software rendering from its next start. Details were saved to:\n{0}", "Falló el renderizado gráfico. El launcher usará renderizado por software desde el próximo inicio. Los detalles se guardaron en:\n{0}", "Сбой отрисовки графики. Со следующего запуска лаунчер будет использовать программную отрисовку. Подробности сохранены в:\n{0}", "Die Grafikausgabe ist fehlgeschlagen. Ab dem nächsten Start nutzt der Launcher Software-Rendering. Details wurden gespeichert in:\n{0}" } },
            { "exit.confirm", new[] { "A game is still running. Exit the launcher anyway? The game keeps running.", "Todavía hay un juego abierto. ¿Salir del launcher de todos modos? El juego seguirá abierto.", "Игра ещё запущена. Всё равно закрыть лаунчер? Игра продолжит работать.", "Ein Spiel läuft noch. Den Launcher trotzdem beenden? Das Spiel läuft weiter." } },
            { "realm.online", new[] { "Online", "En línea", "В сети", "Online" } },
            { "realm.offline", new[] { "Offline", "Fuera de línea", "Не в сети", "Offline" } },
            { "srv.errors", new[] { "Server list problems: {0}", "Problemas en la lista de servidores: {0}", "Ошибки в списке серверов: {0}", "Probleme in der Serverliste: {0}" } },
            { "srv.example", new[] { "\"{0}\" is an example server and can't be played.", "\"{0}\" es un servidor de ejemplo y no se puede jugar.", "«{0}» — пример сервера, на нём нельзя играть.", "„{0}“ ist ein Beispielserver und nicht spielbar." } },
            { "srv.loaded", new[] { "{0} server(s) loaded from {1}", "{0} servidor(es) cargado(s) desde {1}", "Серверов загружено: {0}, источник: {1}", "{0} Server geladen von {1}" } },
            { "srv.none", new[] { "No server available.", "No hay ningún servidor disponible.", "Нет доступных серверов.", "Kein Server verfügbar." } },
            { "status.checking", new[] { "Checking…", "Comprobando…", "Проверка…", "Wird geprüft…" } },
            { "status.online", new[] { "Online", "En línea", "В сети", "Online" } },
            { "status.worlddown", new[] { "Login online, realms down", "Inicio de sesión en línea, reinos caídos", "Вход работает, миры недоступны", "Login online, Realms offline" } },
            { "status.unreachable", new[] { "Online, but not reachable from here", "En línea, pero inaccesible desde aquí", "В сети, но недоступен отсюда", "Online, aber von hier nicht erreichbar" } },
            { "status.maintenance", new[] { "Maintenance", "Mantenimiento", "Техобслуживание", "Wartung" } },
            { "status.offline", new[] { "Offline", "Fuera de línea", "Не в сети", "Offline" } },
            { "status.noresponse", new[] { "The server does not answer.", "El servidor no responde.", "Сервер не отвечает.", "Der Server antwortet nicht." } },
            { "status.noserver", new[] { "No server", "Sin servidor", "Нет сервера", "Kein Server" } },
            { "tray.open", new[] { "Open", "Abrir", "Открыть", "Öffnen" } },
            { "tray.exit", new[] { "Exit", "Salir", "Выход", "Beenden" } },
            { "tray.hidden", new[] { "The launcher keeps running here while the game is open.", "El launcher sigue aquí mientras el juego esté abierto.", "Лаунчер работает здесь, пока открыта игра.", "Der Launcher läuft hier weiter, solange das Spiel offen ist." } },
            { "tray.readytitle", new[] { "Game ready", "Juego listo", "Игра готова", "Spiel bereit" } },
            { "tray.readytext", new[] { "You can log in now.", "Ya puedes iniciar sesión.", "Теперь можно войти.", "Du kannst dich jetzt anmelden." } },
            { "ui.play", new[] { "PLAY", "JUGAR", "ИГРАТЬ", "SPIELEN" } },
            { "ui.playanother", new[] { "PLAY ANOTHER", "JUGAR OTRO", "ЕЩЁ ОДНА ИГРА", "NOCH EINS" } },
            { "ui.pickfolder", new[] { "Choose folder", "Elegir carpeta", "Выбрать папку", "Ordner wählen" } },
            { "ui.changefolder", new[] { "Change folder", "Cambiar carpeta", "Сменить папку", "Ordner ändern" } },
            { "ui.folderdlg", new[] { "Select the game folder (the one with Wow.exe).", "Selecciona la carpeta del juego (la que contiene Wow.exe).", "Выберите папку игры (с файлом Wow.exe).", "Wähle den Spielordner (den mit Wow.exe)." } },
            { "ui.ready", new[] { "Ready", "Listo", "Готово", "Bereit" } },
            { "ui.news", new[] { "News", "Noticias", "Новости", "Neuigkeiten" } },
            { "ui.nonews", new[] { "No news.", "No hay noticias.", "Новостей нет.", "Keine Neuigkeiten." } },
            { "ui.newsfail", new[] { "The news could not be loaded.", "No se pudieron cargar las noticias.", "Не удалось загрузить новости.", "Die Neuigkeiten konnten nicht geladen werden." } },
            { "ui.nofeed", new[] { "This server publishes no news.", "Este servidor no publica noticias.", "Этот сервер не публикует новости.", "Dieser Server veröffentlicht keine Neuigkeiten." } },
            { "ui.loading", new[] { "Loading…", "Cargando…", "Загрузка…", "Wird geladen…" } },
            { "ui.login", new[] { "Login", "Inicio de sesión", "Вход", "Login" } },
            { "ui.viewlog", new[] { "View log", "Ver registro", "Журнал", "Protokoll" } },
            { "ui.nolog", new[] { "No log yet.", "Todavía no hay registro.", "Журнала пока нет.", "Noch kein Protokoll." } },
            { "ui.server", new[] { "Server", "Servidor", "Сервер", "Server" } },
            { "ui.reloadservers", new[] { "Reload servers", "Recargar servidores", "Обновить серверы", "Server neu laden" } },
            { "ui.editservers", new[] { "Edit servers", "Editar servidores", "Изменить серверы", "Server bearbeiten" } },
            { "ui.website", new[] { "Website", "Sitio web", "Сайт", "Webseite" } },
            { "ui.nofog", new[] { "Remove fog", "Quitar niebla", "Убрать туман", "Nebel entfernen" } },
            { "ui.nofogtip", new[] { "Turns the volumetric fog off. Applies at the next launch.", "Desactiva la niebla volumétrica. Se aplica en el próximo inicio.", "Отключает объёмный туман. Применяется при следующем запуске.", "Schaltet den Volumennebel aus. Gilt ab dem nächsten Start." } },
            { "ui.update", new[] { "Launcher {0} is available.", "El launcher {0} está disponible.", "Доступен лаунчер {0}.", "Launcher {0} ist verfügbar." } },
            { "ui.download", new[] { "Download", "Descargar", "Скачать", "Herunterladen" } },
            { "upd.now", new[] { "Update now", "Actualizar ahora", "Обновить сейчас", "Jetzt aktualisieren" } },
            { "upd.downloading", new[] { "Downloading launcher {0}… {1}%", "Descargando el launcher {0}… {1}%", "Загрузка лаунчера {0}… {1}%", "Launcher {0} wird geladen… {1}%" } },
            { "upd.restarting", new[] { "Restarting…", "Reiniciando…", "Перезапуск…", "Neustart…" } },
            { "upd.failed", new[] { "Update to {0} failed: {1}", "Falló la actualización a {0}: {1}", "Не удалось обновить до {0}: {1}", "Update auf {0} fehlgeschlagen: {1}" } },
            { "upd.nonet", new[] { "no connection", "sin conexión", "нет соединения", "keine Verbindung" } },
            { "upd.done", new[] { "Launcher updated to {0}.", "Launcher actualizado a {0}.", "Лаунчер обновлён до {0}.", "Launcher auf {0} aktualisiert." } },
            { "dir.choose", new[] { "Choose the game folder.", "Elige la carpeta del juego.", "Выберите папку игры.", "Wähle den Spielordner." } },
            { "dir.noexe", new[] { "Wow.exe is not in this folder.", "Wow.exe no está en esta carpeta.", "В этой папке нет Wow.exe.", "Wow.exe ist nicht in diesem Ordner." } },
            { "dir.badbuild", new[] { "Client version {0} is not supported.", "La versión del cliente {0} no es compatible.", "Версия клиента {0} не поддерживается.", "Client-Version {0} wird nicht unterstützt." } },
            { "dir.untested", new[] { "Client version {0} has not been tested with this server.", "La versión del cliente {0} no se ha probado con este servidor.", "Версия клиента {0} не проверялась с этим сервером.", "Client-Version {0} wurde mit diesem Server nicht getestet." } },
            { "patch.starting", new[] { "Starting for {0}…", "Iniciando para {0}…", "Запуск для {0}…", "Start für {0}…" } },
            { "patch.config", new[] { "Launch settings written.", "Configuración de inicio escrita.", "Настройки запуска записаны.", "Starteinstellungen geschrieben." } },
            { "patch.attached", new[] { "Found the running game.", "Se encontró el juego en ejecución.", "Найдена запущенная игра.", "Laufendes Spiel gefunden." } },
            { "patch.launched", new[] { "Game started.", "Juego iniciado.", "Игра запущена.", "Spiel gestartet." } },
            { "patch.waiting", new[] { "Waiting for the game's login screen…", "Esperando la pantalla de inicio de sesión…", "Ожидание экрана входа…", "Warte auf den Anmeldebildschirm…" } },
            { "patch.ready", new[] { "Ready: log in to {0}.", "Listo: inicia sesión en {0}.", "Готово: входите на {0}.", "Bereit: melde dich bei {0} an." } },
            { "patch.closed", new[] { "The game was closed.", "El juego se cerró.", "Игра закрыта.", "Das Spiel wurde beendet." } },
            { "patch.error", new[] { "Error: {0}", "Error: {0}", "Ошибка: {0}", "Fehler: {0}" } },
        };
    }
}
