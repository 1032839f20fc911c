/*
 * Holds the user-interface language as one static setting and turns text keys into display strings
 * in English, Arabic or French. Set stores the language code and then raises Changed so listeners
 * can re-read their labels. T reads the current code on every call, so a label fetched before a
 * switch keeps its old text until it is fetched again. Each key maps to a three-element array
 * built by L in the order English, Arabic, French. T picks a slot from the language code, falls
 * back to the English slot, and returns the key itself when the key is unknown.
 */
namespace DraroNor.Core;

/// <summary>
/// Very small localization layer. The app is mostly mouse/pen driven with few
/// labels, so a simple key → (English, Arabic, French) table is enough.
/// </summary>
public static class Loc
{
    /// <summary>
    /// The language code that T and IsRtl compare against. It starts as "en", and only Set can
    /// change it because the setter is private. Only the exact lowercase strings "ar" and "fr"
    /// select Arabic and French. Any other value, such as "AR" or "de", makes T use the English
    /// column, although Lang still holds the value that was passed in.
    /// </summary>
    public static string Lang { get; private set; } = "en"; // "ar" | "en" | "fr"
    /// <summary>
    /// Right-to-left is reported only when Lang is exactly "ar". The value is computed on each
    /// read, so it follows Set at once. It always agrees with the column T chooses, because both
    /// use the same comparison.
    /// </summary>
    public static bool IsRtl => Lang == "ar";

    /// <summary>Fires when the language changes so open windows can refresh.</summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Stores any string without checking it against the three supported codes, so an unsupported
    /// code is kept and then falls back to English in T. The event fires on every call, even when
    /// the new code equals the current one, so listeners can refresh more often than the language
    /// actually changes.
    /// </summary>
    public static void Set(string lang)
    {
        // The assignment comes before the event so that handlers calling T or reading IsRtl inside
        // Changed already see the new language. Swapping these two lines would make every
        // refreshed window show the previous language.
        Lang = lang;
        // The null-conditional call lets Set work when nothing has subscribed. Handlers run
        // synchronously on the caller's thread, in subscription order. An exception from one
        // handler propagates out of Set and skips the handlers after it. Because the event is
        // static, a subscribed handler keeps its target object referenced until it is removed with
        // -=.
        Changed?.Invoke();
    }

    /// <summary>
    /// Resolves a key to text in the current language in three steps: dictionary lookup, a column
    /// chosen from Lang, then a fallback to the English column. It returns the stored string as is.
    /// Placeholders kept in some entries, such as {0} in "aiconsent" or %d in "attevery", are left
    /// for the caller to fill. Keys are matched with the dictionary's default string comparison,
    /// which is case-sensitive, so "OK" does not find the "ok" entry. A null key makes TryGetValue
    /// throw ArgumentNullException.
    /// </summary>
    public static string T(string key)
    {
        // An unknown key is returned unchanged, so a missing entry shows on screen as its own key
        // text instead of failing. For example, T("nosuchkey") returns "nosuchkey" in every
        // language.
        if (!Table.TryGetValue(key, out var three)) return key;
        // Maps the language code to the array slot that L fills: 1 for Arabic, 2 for French, and 0
        // for English and for any other code. Trace: after Set("fr"), T("vote") gets i = 2 and
        // returns "VOTE". After Set("de"), i is 0 and the English text is used.
        int i = Lang == "ar" ? 1 : Lang == "fr" ? 2 : 0;
        // Uses the chosen slot only if it exists and holds non-empty text; otherwise it falls back
        // to slot 0, the English. The length test covers arrays with fewer than three elements.
        // The empty test lets an entry leave a translation blank and still show English. Example:
        // with Lang "ar", an entry built as L("Save", "", "x") would give i = 1, find an empty
        // string, and return "Save". Slot 0 itself is not tested.
        return i < three.Length && !string.IsNullOrEmpty(three[i]) ? three[i] : three[0];
    }

    /// <summary>
    /// Builds one entry's array. The parameter order here fixes the slot order that T relies on, so
    /// the arguments in the table must be given as English, Arabic, French. Passing them in another
    /// order would show the wrong language without any error or warning.
    /// </summary>
    private static string[] L(string en, string ar, string fr) => new[] { en, ar, fr };

    /// <summary>
    /// Key-to-translations table, read only by T. It is private, and nothing in the class adds or
    /// removes entries after the static initializer runs, so the set of labels is fixed for the
    /// life of the process. The entries use the indexer form ["key"] = ..., so a key written twice
    /// keeps the later array instead of throwing at start-up. To add a label, add one line here
    /// built with L and read it through T with the same key. An entry may repeat the same text in
    /// several languages, as "app" and "exportpdf" do.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Table =
        new()
        {
            ["app"] = L("Digital Panel", "Digital Panel", "Digital Panel"),

            // toolbar / sidebar
            ["recording"] = L("Notes Recording", "تسجيل الملاحظات", "Enregistrement des notes"),
            ["paused"] = L("Paused (press a pen)", "متوقف (اضغط قلماً)", "En pause (choisir un stylo)"),
            ["switch"] = L("Switch", "تبديل", "Basculer"),
            ["sidebar"] = L("Sidebar", "الشريط", "Barre"),
            ["menu"] = L("Menu", "القائمة", "Menu"),
            ["close"] = L("Close", "إغلاق", "Fermer"),
            ["desktop"] = L("Desktop", "سطح المكتب", "Bureau"),
            ["page"] = L("Page", "الصفحات", "Pages"),

            // menu
            ["new"] = L("NEW", "جديد", "NOUVEAU"),
            ["open"] = L("OPEN", "فتح", "OUVRIR"),
            ["save"] = L("SAVE", "حفظ", "ENREGISTRER"),
            ["export"] = L("EXPORT", "تصدير", "EXPORTER"),
            ["share"] = L("SHARE", "مشاركة", "PARTAGER"),
            ["vote"] = L("VOTE", "تصويت", "VOTE"),
            ["whiteboard"] = L("WHITEBOARD", "سبورة بيضاء", "TABLEAU BLANC"),
            ["blackboard"] = L("BLACKBOARD", "سبورة سوداء", "TABLEAU NOIR"),
            ["greenboard"] = L("GREENBOARD", "سبورة خضراء", "TABLEAU VERT"),
            ["help"] = L("HELP", "مساعدة", "AIDE"),
            ["settings"] = L("SETTINGS", "الإعدادات", "PARAMÈTRES"),
            ["exit"] = L("EXIT", "خروج", "QUITTER"),

            ["history"] = L("HISTORY", "السجل", "HISTORIQUE"),
            ["importold"] = L("IMPORT OLD NOTE", "استيراد ملاحظة قديمة", "IMPORTER ANCIEN"),

            // sidebar
            ["pen1"] = L("Pen 1", "قلم 1", "Stylo 1"),
            ["pen2"] = L("Pen 2", "قلم 2", "Stylo 2"),
            ["pen3"] = L("Pen 3", "قلم 3", "Stylo 3"),
            ["eraser"] = L("Eraser", "ممحاة", "Gomme"),
            ["highlighter"] = L("Highlighter", "قلم تمييز", "Surligneur"),
            ["laser"] = L("Laser", "مؤشر ليزر", "Laser"),
            ["undo"] = L("Undo", "تراجع", "Annuler"),
            ["redo"] = L("Redo", "إعادة", "Rétablir"),
            ["clean"] = L("Clean Page", "مسح الصفحة", "Effacer la page"),
            ["newpage"] = L("New Page", "صفحة جديدة", "Nouvelle page"),
            ["prev"] = L("Previous", "السابق", "Précédent"),
            ["next"] = L("Next", "التالي", "Suivant"),
            ["preview"] = L("Preview Page", "معاينة الصفحات", "Aperçu des pages"),
            ["insert"] = L("Insert…", "إدراج…", "Insérer…"),
            ["widthplus"] = L("Width +", "سماكة +", "Épaisseur +"),
            ["widthminus"] = L("Width −", "سماكة −", "Épaisseur −"),
            ["color"] = L("Colour…", "لون…", "Couleur…"),
            ["recent"] = L("Recent colours", "ألوان حديثة", "Couleurs récentes"),
            ["presets"] = L("Presets", "ألوان جاهزة", "Préréglages"),
            ["ok"] = L("OK", "موافق", "OK"),
            ["cancel"] = L("Cancel", "إلغاء", "Annuler"),
            ["delete"] = L("Delete page", "حذف الصفحة", "Supprimer la page"),
            ["addafter"] = L("Add page after", "إضافة صفحة بعدها", "Ajouter après"),

            // settings
            ["general"] = L("General", "عام", "Général"),
            ["scale"] = L("Scale", "النسبة", "Échelle"),
            ["mode"] = L("Mode", "الوضع", "Mode"),
            ["position"] = L("Position", "الموضع", "Position"),
            ["buttons"] = L("Buttons", "الأزرار", "Boutons"),
            ["developer"] = L("Developer", "المطور", "Développeur"),
            ["about"] = L("About", "حول", "À propos"),
            ["server"] = L("Server", "الخادم", "Serveur"),
            ["ai"] = L("AI", "الذكاء الاصطناعي", "IA"),
            ["storage"] = L("Storage location", "مجلد الحفظ", "Dossier de stockage"),
            ["browse"] = L("Browse", "استعراض", "Parcourir"),
            ["defaultpath"] = L("This path is the default save path", "هذا المسار هو الافتراضي", "Chemin par défaut"),
            ["language"] = L("Language", "اللغة", "Langue"),
            ["theme"] = L("Theme (light/dark)", "المظهر (فاتح/داكن)", "Thème (clair/sombre)"),
            ["aspect"] = L("Aspect ratio of the board", "نسبة أبعاد السبورة", "Format du tableau"),
            ["dual"] = L("Separate pages (one per board)", "صفحات منفصلة (صفحة لكل سبورة)", "Pages séparées (une par tableau)"),
            ["single"] = L("Single", "منفرد", "Simple"),
            ["dualnote"] = L("Dual screen mode is only available when two boards are connected.",
                "الوضع المزدوج متاح عند توصيل لوحتين فقط.",
                "Le mode double n'est disponible qu'avec deux tableaux."),
            ["posdesc"] = L("Customize the display position of each board on the screen.",
                "خصص موضع عرض كل سبورة على الشاشة.",
                "Personnalisez la position de chaque tableau."),
            ["alwaysrecord"] = L("Always record (no pen button needed)", "تسجيل دائم (دون زر قلم)", "Toujours enregistrer"),
            ["toolbarside"] = L("Toolbar position", "موضع الشريط", "Position de la barre"),
            ["left"] = L("Left", "يسار", "Gauche"),
            ["right"] = L("Right", "يمين", "Droite"),
            ["top"] = L("Top", "أعلى", "Haut"),
            ["slotcolor"] = L("Pen slots (colour & width)", "أقلام (اللون والسماكة)", "Stylos (couleur et épaisseur)"),
            ["buttonmap"] = L("Button mapping", "ربط الأزرار", "Affectation des boutons"),
            ["learn"] = L("Learn button", "تعلّم زر", "Apprendre un bouton"),
            ["learnhint"] = L("Press a physical button now…", "اضغط زراً فعلياً الآن…", "Appuyez sur un bouton…"),
            ["code"] = L("Button code", "رمز الزر", "Code du bouton"),
            ["action"] = L("Action", "الإجراء", "Action"),
            ["simulator"] = L("Board Simulator", "محاكي السبورة", "Simulateur de tableau"),
            ["opensim"] = L("Open Board Simulator", "فتح محاكي السبورة", "Ouvrir le simulateur"),
            ["version"] = L("Version", "الإصدار", "Version"),
            ["aboutline"] = L("Digital Panel by DrabeTra — thedrabetra.com", "Digital Panel من DrabeTra — thedrabetra.com", "Digital Panel par DrabeTra — thedrabetra.com"),

            // dialogs
            ["unsaved"] = L("You have unsaved notes. Save before closing?", "لديك ملاحظات غير محفوظة. هل تريد الحفظ قبل الإغلاق؟", "Notes non enregistrées. Enregistrer avant de fermer ?"),
            ["saved"] = L("Saved", "تم الحفظ", "Enregistré"),
            ["exportimg"] = L("Image (PNG)", "صورة (PNG)", "Image (PNG)"),
            ["exportpdf"] = L("PDF", "PDF", "PDF"),
            ["curpage"] = L("Current page", "الصفحة الحالية", "Page actuelle"),

            // AI
            ["ailocal"] = L("on this PC / school network", "على هذا الجهاز / شبكة المدرسة", "sur ce PC / réseau de l'école"),
            ["aicloud"] = L("internet", "إنترنت", "internet"),
            ["aiaddress"] = L("Address", "العنوان", "Adresse"),
            ["aimodel"] = L("Model", "الموديل", "Modèle"),
            ["aikey"] = L("API key (not needed for models on this PC)", "مفتاح API (غير مطلوب للموديلات على هذا الجهاز)", "Clé API (inutile pour les modèles sur ce PC)"),
            ["aimodels"] = L("Refresh models", "تحديث الموديلات", "Actualiser les modèles"),
            ["aimodelsfound"] = L("models: pick one in the list", "موديل: اختر واحداً من القائمة", "modèles : choisissez-en un"),
            ["aimodelsnone"] = L("The service did not list models: type the model name.", "الخدمة لم تعرض موديلات: اكتب اسم الموديل.", "Le service n'a pas listé de modèles : tapez le nom du modèle."),
            ["aibadaddr"] = L("This address is not allowed: use https, or http only on this PC or the school network.", "هذا العنوان غير مسموح: استخدم https، أو http فقط على هذا الجهاز أو شبكة المدرسة.", "Adresse refusée : utilisez https, ou http seulement sur ce PC ou le réseau de l'école."),
            ["aiconsentno"] = L("Not sent: the permission was not given.", "لم يُرسل شيء: لم يتم السماح.", "Rien n'a été envoyé : l'autorisation n'a pas été donnée."),
            ["assistant"] = L("Assistant", "المساعد", "Assistant"),
            ["send"] = L("Send", "إرسال", "Envoyer"),
            ["clearchat"] = L("Clear the chat", "مسح المحادثة", "Effacer la conversation"),
            ["readtext"] = L("Read text", "قراءة النص", "Lire le texte"),
            ["solveprompt"] = L("Solve the problem on this page step by step.", "حل المسألة في هذه الصفحة خطوة بخطوة.", "Résous le problème de cette page étape par étape."),
            ["didyoumean"] = L("Did you mean:", "هل تقصد:", "Vous vouliez dire :"),
            ["asstoffline"] = L("Offline tools only", "أدوات بدون إنترنت فقط", "Outils hors ligne seulement"),
            ["assthispc"] = L("On this PC", "على هذا الجهاز", "Sur ce PC"),
            ["asscloud"] = L("Internet", "إنترنت", "Internet"),
            ["picture"] = L("Picture", "صورة", "Image"),
            ["asshello"] = L("Choose what to read (the page, the selection, a PDF or a picture), then ask. Example: \"page 2-1 has a problem, solve it\". Read text, Summary and Minutes work without internet.",
                "اختر ما يُقرأ (الصفحة أو التحديد أو ملف PDF أو صورة) ثم اسأل. مثال: \"صفحة 2-1 فيها مسألة، حلها\". قراءة النص والملخص والمحضر تعمل بدون إنترنت.",
                "Choisissez quoi lire (la page, la sélection, un PDF ou une image), puis demandez. Exemple : \"la page 2-1 a un exercice, résous-le\". Lire, Résumé et Compte rendu marchent sans internet."),
            ["nopage"] = L("This page does not exist:", "هذه الصفحة غير موجودة:", "Cette page n'existe pas :"),
            ["needai"] = L("This needs an AI. Connect one in Settings → AI (a model on this PC, e.g. Ollama, or an internet service). Read text, Summary and Minutes work now without it.",
                "هذا يحتاج ذكاءً اصطناعياً. اربطه من الإعدادات ← الذكاء الاصطناعي (موديل على هذا الجهاز مثل Ollama، أو خدمة على الإنترنت). قراءة النص والملخص والمحضر تعمل الآن بدونه.",
                "Il faut une IA. Connectez-en une dans Paramètres → IA (un modèle sur ce PC, p. ex. Ollama, ou un service internet). Lire, Résumé et Compte rendu marchent déjà sans."),
            ["stopped"] = L("Stopped.", "تم الإيقاف.", "Arrêté."),
            ["insertboard"] = L("Insert on board", "إضافة إلى السبورة", "Insérer au tableau"),
            ["toolong"] = L("There is no free space for the answer on this page.", "لا توجد مساحة فارغة للإجابة في هذه الصفحة.", "Pas de place libre pour la réponse sur cette page."),
            ["smaller"] = L("Smaller text here", "خط أصغر هنا", "Texte plus petit ici"),
            ["inserted"] = L("Added to the board", "أُضيف إلى السبورة", "Ajouté au tableau"),
            ["exported"] = L("Exported to", "تم التصدير إلى", "Exporté vers"),

            // vote / share
            ["scanqr"] = L("Scan the QR code to get the notes", "امسح رمز QR للحصول على الملاحظات", "Scannez le QR pour obtenir les notes"),
            ["scanvote"] = L("Scan the QR code to vote", "امسح رمز QR للتصويت", "Scannez le QR pour voter"),
            ["noserver"] = L("Digital Panel Server is not reachable. Start it, or set the address in Settings → Server.",
                "تعذر الوصول إلى خادم Digital Panel. شغّله أو اضبط العنوان من الإعدادات.",
                "Serveur Digital Panel injoignable. Démarrez-le ou réglez l'adresse."),
            ["question"] = L("Question", "السؤال", "Question"),
            ["options"] = L("Options (one per line)", "الخيارات (واحد في كل سطر)", "Options (une par ligne)"),
            ["singlechoice"] = L("Single choice", "اختيار واحد", "Choix unique"),
            ["multichoice"] = L("Multiple choice", "اختيارات متعددة", "Choix multiple"),
            ["startvote"] = L("Start vote", "بدء التصويت", "Démarrer le vote"),
            ["endvote"] = L("End vote", "إنهاء التصويت", "Terminer le vote"),
            ["votes"] = L("votes", "أصوات", "votes"),
            ["votereport"] = L("Vote report", "تقرير التصويت", "Rapport de vote"),
            ["serverurl"] = L("Server address", "عنوان الخادم", "Adresse du serveur"),
            ["servermode"] = L("Server mode", "وضع الخادم", "Mode serveur"),
            ["local"] = L("Local (LAN)", "محلي (الشبكة)", "Local (LAN)"),
            ["online"] = L("Online", "عبر الإنترنت", "En ligne"),
            ["custom"] = L("Custom URL", "رابط مخصص", "URL personnalisée"),
            ["test"] = L("Test connection", "اختبار الاتصال", "Tester la connexion"),
            ["expiry"] = L("Share expiry (days)", "مدة صلاحية المشاركة (أيام)", "Expiration du partage (jours)"),
            ["connected"] = L("Connected", "متصل", "Connecté"),
            ["failed"] = L("Failed", "فشل", "Échec"),
            ["boardsconnected"] = L("Boards connected", "السبورات المتصلة", "Tableaux connectés"),

            // background picker
            ["customimg"] = L("Custom image…", "صورة مخصصة…", "Image personnalisée…"),
            ["purecolor"] = L("Pure colour…", "لون سادة…", "Couleur unie…"),

            // history
            ["history_title"] = L("History", "السجل", "Historique"),
            ["openfolder"] = L("Open history folder", "فتح مجلد السجل", "Ouvrir le dossier"),
            ["search"] = L("Search", "بحث", "Rechercher"),

            // page viewer
            ["board"] = L("Board", "السبورة", "Tableau"),
            ["back"] = L("Back to board", "العودة للسبورة", "Retour au tableau"),

            // window names (Tools menu, picker, shapes)
            ["tools"] = L("Tools", "الأدوات", "Outils"),
            ["text"] = L("Text", "نص", "Texte"),
            ["sticky"] = L("Sticky note", "ملاحظة لاصقة", "Note adhésive"),
            ["templates"] = L("Page background", "خلفية الصفحة", "Fond de page"),
            ["timer"] = L("Timer", "مؤقت", "Minuteur"),
            ["picker"] = L("Random student", "طالب عشوائي", "Élève au hasard"),
            ["spotlight"] = L("Spotlight", "تسليط الضوء", "Projecteur"),
            ["curtain"] = L("Curtain", "ستارة", "Rideau"),
            ["ruler"] = L("Ruler", "مسطرة", "Règle"),
            ["protractor"] = L("Protractor", "منقلة", "Rapporteur"),
            ["compass"] = L("Compass", "فرجار", "Compas"),
            ["setsquare"] = L("Set square", "مثلث", "Équerre"),
            ["periodic"] = L("Periodic table", "الجدول الدوري", "Tableau périodique"),
            ["recordlesson"] = L("Record lesson", "تسجيل الدرس", "Enregistrer la leçon"),
            ["stop"] = L("Stop", "إيقاف", "Arrêter"),
            ["replay"] = L("Replay", "إعادة التشغيل", "Rejouer"),
            ["handwriting"] = L("Handwriting → text", "خط اليد → نص", "Écriture → texte"),
            ["mathlatex"] = L("Math → LaTeX", "رياضيات → LaTeX", "Maths → LaTeX"),
            ["solve"] = L("Solve / Explain", "حل / شرح", "Résoudre / Expliquer"),
            ["translate"] = L("Translate", "ترجمة", "Traduire"),
            ["summary"] = L("Summary + quiz", "ملخص + اختبار", "Résumé + quiz"),

            // help guide
            ["help1t"] = L("01 Start", "01 البداية", "01 Démarrage"),
            ["help1b"] = L("Write on the side boards or on the screen. Press a pen button to start recording. Use the menu for notes, export and sharing.",
                "اكتب على السبورة الجانبية أو على الشاشة. اضغط زر قلم لبدء التسجيل. استخدم القائمة للملاحظات والتصدير والمشاركة.",
                "Écrivez sur les tableaux latéraux ou sur l'écran. Appuyez sur un stylo pour enregistrer. Le menu donne accès aux notes, à l'export et au partage."),
            ["help2t"] = L("02 Board shortcuts", "02 اختصارات السبورة", "02 Raccourcis du tableau"),
            ["help2b"] = L("Default function of each physical key (editable in Settings → Buttons):",
                "الوظيفة الافتراضية لكل زر (قابلة للتعديل من الإعدادات ← الأزرار):",
                "Fonction par défaut de chaque touche (modifiable dans Paramètres → Boutons) :"),
            ["help3t"] = L("03 Toolbar", "03 شريط الأدوات", "03 Barre d'outils"),
            ["help3b"] = L("Switch moves the toolbar left or right. Sidebar shows the pens. Menu opens more options, Desktop goes back to Windows, Page opens the page viewer.",
                "تبديل ينقل الشريط يميناً أو يساراً. الشريط الجانبي يعرض الأقلام. القائمة تفتح خيارات أكثر، سطح المكتب يعيدك إلى ويندوز، الصفحات تفتح عارض الصفحات.",
                "Basculer déplace la barre. Barre affiche les stylos. Menu ouvre d'autres options, Bureau retourne à Windows, Pages ouvre l'affichage des pages."),
            ["help4t"] = L("04 Page viewer", "04 عارض الصفحات", "04 Affichage des pages"),
            ["help4b"] = L("Tap a thumbnail to open that page of board 1 or 2. Add a page after the current one or delete a page.",
                "المس صورة مصغرة لفتح تلك الصفحة من السبورة 1 أو 2. أضف صفحة بعد الحالية أو احذف صفحة.",
                "Touchez une vignette pour ouvrir la page du tableau 1 ou 2. Ajoutez ou supprimez une page."),

            // picker window
            ["bgdlg"] = L("BACKGROUND", "الخلفية", "FOND"),

            // page context menu
            ["duplicate"] = L("Duplicate", "نسخ الصفحة", "Dupliquer"),
            ["moveleft"] = L("Move earlier", "تحريك للأمام", "Déplacer avant"),
            ["moveright"] = L("Move later", "تحريك للخلف", "Déplacer après"),
            ["insbefore"] = L("Insert blank before", "إدراج صفحة فارغة قبلها", "Insérer une page avant"),
            ["insafter"] = L("Insert blank after", "إدراج صفحة فارغة بعدها", "Insérer une page après"),
            ["clearpage"] = L("Clear this page", "مسح هذه الصفحة", "Effacer cette page"),
            ["recover"] = L("Digital Panel closed unexpectedly. Recover your last unsaved notes?",
                "أُغلق البرنامج بشكل غير متوقع. هل تريد استعادة آخر ملاحظات غير محفوظة؟",
                "Digital Panel s'est fermé de façon inattendue. Récupérer les dernières notes non enregistrées ?"),

            // share progress + credentials
            ["uploading"] = L("Uploading notes…", "جارٍ رفع الملاحظات…", "Envoi des notes…"),
            ["copylink"] = L("Copy link", "نسخ الرابط", "Copier le lien"),
            ["apikey"] = L("API key (from the server wizard)", "مفتاح الواجهة (من معالج الخادم)", "Clé API (de l'assistant serveur)"),

            ["dontsave"] = L("Don't save", "عدم الحفظ", "Ne pas enregistrer"),
            ["yes"] = L("Yes", "نعم", "Oui"),
            ["no"] = L("No", "لا", "Non"),

            // object menu
            ["select"] = L("Select", "تحديد", "Sélection"),
            ["copy"] = L("Copy", "نسخ", "Copier"),
            ["paste"] = L("Paste", "لصق", "Coller"),
            ["tofront"] = L("To front", "للأمام", "Devant"),
            ["toback"] = L("To back", "للخلف", "Derrière"),
            ["lock"] = L("Lock", "قفل", "Verrouiller"),
            ["size"] = L("Size", "الحجم", "Taille"),
            ["autoshapes"] = L("Tidy every shape", "ترتيب كل الأشكال تلقائياً", "Corriger toutes les formes"),
            ["toobig"] = L("This file is too big (more than 25 MB):", "هذا الملف كبير جداً (أكثر من 25 ميجا):", "Ce fichier est trop gros (plus de 25 Mo) :"),
            ["badpicture"] = L("This picture could not be opened:", "تعذر فتح هذه الصورة:", "Impossible d'ouvrir cette image :"),
            ["nothingdone"] = L("Nothing was done.", "لم يتم تنفيذ شيء.", "Rien n'a été fait."),
            ["votecancelled"] = L("Vote not started (it was not put on the board).", "لم يبدأ التصويت (لم يُكتب على السبورة).", "Vote non lancé (il n'a pas été mis au tableau)."),
            ["votehow"] = L("Write the vote like this:  vote: question? choice 1, choice 2, choice 3",
                "اكتب التصويت هكذا:  تصويت: السؤال؟ اختيار 1، اختيار 2، اختيار 3",
                "Écrivez le vote ainsi :  vote : question ? choix 1, choix 2, choix 3"),
            ["smartai"] = L("Read with AI", "اقرأ بالذكاء الاصطناعي", "Lire avec l'IA"),
            ["smartaiwait"] = L("Asking the AI…", "جارٍ سؤال الذكاء الاصطناعي…", "Question à l'IA…"),
            ["aicorrect"] = L("Correct the text (AI)", "تصحيح النص (ذكاء اصطناعي)", "Corriger le texte (IA)"),

            // ribbon
            ["secfile"] = L("FILE", "ملف", "FICHIER"),
            ["secshare"] = L("SHARE & VOTE", "مشاركة وتصويت", "PARTAGE ET VOTE"),
            ["seclesson"] = L("LESSON", "الحصة", "COURS"),
            ["secboard"] = L("BOARD", "السبورة", "TABLEAU"),
            ["seclook"] = L("HELP & SETTINGS", "مساعدة وإعدادات", "AIDE ET RÉGLAGES"),
            ["secexit"] = L("CLOSE", "إغلاق", "FERMER"),

            // modes
            ["modetwo"] = L("Two screens (recommended)", "شاشتان (موصى به)", "Deux écrans (recommandé)"),
            ["modetwodesc"] = L("One wide page across the whole display. The line in the middle is only a guide: both boards write at the same time and lines and shapes can cross it.",
                "صفحة واحدة عريضة على الشاشة كلها. الخط في المنتصف للإرشاد فقط: اللوحتان تكتبان معاً، والخطوط والأشكال تعبره.",
                "Une seule page large sur tout l'écran. La ligne du milieu n'est qu'un repère : les deux tableaux écrivent en même temps et les traits la traversent."),
            ["modeone"] = L("One screen (follows the board you write on)", "شاشة واحدة (تتبع اللوحة التي تكتب عليها)", "Un écran (suit le tableau où vous écrivez)"),
            ["modeonedesc"] = L("The same page, one half at a time and full size: write on the right board and the right half fills the display; write on the left and it switches. Tap the page number to switch by hand.",
                "نفس الصفحة، نصف واحد في كل مرة وبالحجم الكامل: اكتب على اللوحة اليمنى يملأ نصفها الشاشة، واكتب على اليسرى فتنتقل إليها. اضغط رقم الصفحة للتبديل يدوياً.",
                "La même page, une moitié à la fois en plein écran : écrivez sur le tableau droit et sa moitié remplit l'écran ; écrivez à gauche et il bascule. Touchez le numéro de page pour basculer à la main."),
            ["modeboard"] = L("Only one side board connected", "لوحة جانبية واحدة متصلة فقط", "Un seul tableau latéral branché"),
            ["allpages"] = L("All pages", "كل الصفحات", "Toutes les pages"),
            ["nothingread"] = L("Nothing could be read. Press Recognise first, or check the language.",
                "لم يُقرأ شيء. اضغط تعرّف أولاً أو تأكد من اللغة.",
                "Rien n'a pu être lu. Appuyez d'abord sur Reconnaître ou vérifiez la langue."),
            ["offlinetools"] = L("Offline tools (no internet)", "أدوات بدون إنترنت", "Outils hors ligne (sans internet)"),
            ["summaryoff"] = L("Summary", "ملخص", "Résumé"),
            ["summaryai"] = L("Summary (AI)", "ملخص (ذكاء اصطناعي)", "Résumé (IA)"),
            ["minutes"] = L("Minutes of meeting", "محضر اجتماع", "Compte rendu"),
            ["minuteshint"] = L("check and edit before saving", "راجعه وعدّله قبل الحفظ", "vérifiez et modifiez avant d'enregistrer"),
            ["smarttimeout"] = L("AI pen could not read that word in time. The handwriting stays; keep writing.",
                "لم يتمكن قلم AI من قراءة الكلمة في الوقت المناسب. بقي خط اليد كما هو، تابع الكتابة.",
                "Le stylo IA n'a pas pu lire ce mot à temps. L'écriture reste ; continuez."),
            ["showmeasure"] = L("Show sizes in cm while drawing shapes", "إظهار المقاسات بالسنتيمتر أثناء رسم الأشكال", "Afficher les tailles en cm pendant le dessin"),
            ["measurehint"] = L("Lengths and areas are approximate: they follow the screen size above. A line across a closed shape shows the share of each part.",
                "الأطوال والمساحات تقريبية وتعتمد على حجم الشاشة أعلاه. الخط الذي يقسم شكلاً مغلقاً يعرض نسبة كل جزء.",
                "Longueurs et aires approximatives : elles suivent la taille d'écran ci-dessus. Une ligne qui coupe une forme fermée affiche la part de chaque côté."),
            ["snaphold"] = L("Hold to straighten", "اضغط مطولاً للتقويم", "Maintenir pour redresser"),

            // groups
            ["insertgrp"] = L("Insert", "إدراج", "Insérer"),
            ["shapesgrp"] = L("Shapes", "الأشكال", "Formes"),
            ["instrgrp"] = L("Instruments", "الأدوات الهندسية", "Instruments"),
            ["classgrp"] = L("Classroom", "الفصل", "Classe"),

            // capture
            ["screenshot"] = L("Screenshot", "لقطة شاشة", "Capture d'écran"),
            ["importdoc"] = L("PDF / PowerPoint", "PDF / باوربوينت", "PDF / PowerPoint"),
            ["selectregion"] = L("Drag to choose the area to capture", "اسحب لتحديد منطقة الالتقاط", "Faites glisser pour choisir la zone"),
            ["fullscreen"] = L("Full screen", "الشاشة كاملة", "Plein écran"),
            ["importing"] = L("Importing pages…", "جارٍ استيراد الصفحات…", "Importation des pages…"),
            ["pages"] = L("pages", "صفحات", "pages"),

            // tools
            ["screeninches"] = L("Screen size in inches (for real-size ruler)", "حجم الشاشة بالبوصة (لمسطرة بالحجم الحقيقي)", "Taille de l'écran en pouces (règle réelle)"),
            ["start"] = L("Start", "ابدأ", "Démarrer"),
            ["pause"] = L("Pause", "إيقاف مؤقت", "Pause"),
            ["reset"] = L("Reset", "إعادة", "Réinitialiser"),
            ["countdown"] = L("Countdown", "عد تنازلي", "Compte à rebours"),
            ["pick"] = L("Pick", "اختيار", "Tirer"),
            ["names"] = L("Names (one per line)", "الأسماء (اسم في كل سطر)", "Noms (un par ligne)"),
            ["norepeat"] = L("Don't repeat", "بدون تكرار", "Sans répétition"),
            ["groups"] = L("Make groups", "تكوين مجموعات", "Créer des groupes"),
            ["group"] = L("Group", "مجموعة", "Groupe"),

            // recording
            ["stoprec"] = L("STOP RECORDING", "إيقاف التسجيل", "ARRÊTER L'ENREGISTREMENT"),
            ["recordsaved"] = L("Lesson recorded (saved with the note)", "تم تسجيل الدرس (يُحفظ مع الملاحظة)", "Leçon enregistrée (avec la note)"),

            // surface
            ["joined"] = L("One screen (recommended)", "شاشة واحدة (موصى بها)", "Un seul écran (recommandé)"),
            ["dualdesc"] = L("Each board has its own page. Both can be used at the same time.",
                "لكل سبورة صفحتها الخاصة ويمكن استخدامهما معاً.", "Chaque tableau a sa page. Les deux peuvent être utilisés ensemble."),
            ["joineddesc"] = L("The whole screen is ONE board, touch anywhere on the IdeaHub screen and both side boards write on the same page: strokes can cross the middle and two students can draw together (for example one half of a circle each).",
                "تشكل السبورتان صفحة واحدة: يمكن للخطوط عبور المنتصف ويمكن لطالبين الرسم معاً (مثلاً نصف دائرة لكل منهما).",
                "Les deux tableaux forment UNE page : les traits traversent le milieu et deux élèves dessinent ensemble (par ex. une moitié de cercle chacun)."),

            ["aiconsent"] = L("Send the selected handwriting to your AI provider ({0}) to read it? Nothing is sent without your OK, and you can turn the provider off in Settings → AI.",
                "هل ترسل الكتابة المحددة إلى مزود الذكاء الاصطناعي ({0}) لقراءتها؟ لا يُرسل شيء دون موافقتك، ويمكنك إيقاف المزود من الإعدادات.",
                "Envoyer l'écriture sélectionnée à votre fournisseur d'IA ({0}) pour la lire ? Rien n'est envoyé sans votre accord ; vous pouvez le désactiver dans Paramètres → IA."),

            ["quiz"] = L("Quiz", "اختبار", "Quiz"),
            ["shapetidied"] = L("Shape tidied", "تم تنظيم الشكل", "Forme corrigée"),
            ["undosnap"] = L("Undo snap", "تراجع عن التنظيم", "Annuler"),
            ["smartpen"] = L("AI pen", "قلم AI", "Stylo IA"),
            ["smarton"] = L("AI pen ON: write a word, pause, and it becomes typed text", "قلم AI يعمل: اكتب كلمة ثم توقف وستتحول إلى نص مطبوع", "Stylo IA ACTIVÉ : écrivez un mot, faites une pause, il devient du texte"),
            ["smartconverted"] = L("Converted to text", "تم التحويل إلى نص", "Converti en texte"),
            ["smartnoread"] = L("Could not read it — your ink was kept", "تعذرت القراءة — تم الإبقاء على خطك", "Illisible — votre écriture est conservée"),
            ["smartneedpack"] = L("Arabic handwriting is not installed: Settings → AI → Install Arabic handwriting",
                "الخط اليدوي العربي غير مثبت: الإعدادات ← الذكاء الاصطناعي ← تثبيت الخط اليدوي العربي", "Écriture arabe non installée : Paramètres → IA → Installer l'écriture arabe"),
            ["installar"] = L("Install the Windows Arabic handwriting component? It needs administrator permission, and Windows downloads it once (or uses your offline Windows media). After that, Arabic handwriting works fully offline.",
                "هل تثبّت مكوّن الخط اليدوي العربي لويندوز؟ يتطلب صلاحية المدير، وينزّله ويندوز مرة واحدة (أو يستخدم وسائط ويندوز دون اتصال). بعدها يعمل الخط اليدوي العربي دون إنترنت بالكامل.", "Installer le composant d'écriture arabe de Windows ? Il demande les droits administrateur et Windows le télécharge une fois (ou utilise vos médias hors ligne). Ensuite l'écriture arabe fonctionne entièrement hors ligne."),
            ["installarbtn"] = L("Install Arabic handwriting (administrator)", "تثبيت الخط اليدوي العربي (مدير)", "Installer l'écriture arabe (administrateur)"),
            ["installfrbtn"] = L("Install French handwriting + OCR (administrator)", "تثبيت الخط اليدوي الفرنسي + OCR (مدير)", "Installer l'écriture + OCR français (administrateur)"),
            ["packdone"] = L("Installer closed — press Re-check in Settings → AI", "أُغلق المثبّت — اضغط إعادة الفحص من الإعدادات ← الذكاء الاصطناعي", "Installateur fermé — appuyez sur Revérifier dans Paramètres → IA"),
            ["calibration"] = L("Calibration", "المعايرة", "Étalonnage"),
            ["calibscreen"] = L("Screen size", "حجم الشاشة", "Taille de l'écran"),
            ["calibcoverhalf"] = L("Two boards: each board controls half of the screen (change in Mode).",
                "لوحتان: كل لوحة تتحكم بنصف الشاشة (غيّر ذلك من الوضع).", "Deux tableaux : chacun commande une moitié de l'écran (voir Mode)."),
            ["calibcoverfull"] = L("One board: it controls the whole screen (change in Mode).",
                "لوحة واحدة: تتحكم بكامل الشاشة (غيّر ذلك من الوضع).", "Un tableau : il commande tout l'écran (voir Mode)."),
            ["calibdefault"] = L("not calibrated yet", "لم تتم المعايرة بعد", "pas encore étalonné"),
            ["calibswap"] = L("Swap X/Y", "تبديل X/Y", "Échanger X/Y"),
            ["calibinvx"] = L("Invert X", "عكس X", "Inverser X"),
            ["calibinvy"] = L("Invert Y", "عكس Y", "Inverser Y"),
            ["calibwizard"] = L("Calibrate with 5 touches", "معايرة بخمس لمسات", "Étalonner en 5 touches"),
            ["calibreset"] = L("Reset", "إعادة ضبط", "Réinitialiser"),
            ["calibtry"] = L("Touch this board to see its raw values", "المس هذه اللوحة لرؤية القيم الخام", "Touchez ce tableau pour voir les valeurs brutes"),
            ["calibtouch"] = L("Touch the target on the board:", "المس الهدف على اللوحة:", "Touchez la cible sur le tableau :"),
            ["calibleft"] = L("left half", "النصف الأيسر", "moitié gauche"),
            ["calibright"] = L("right half", "النصف الأيمن", "moitié droite"),
            ["calibfull"] = L("full screen", "كامل الشاشة", "plein écran"),
            ["calibdone"] = L("Calibration saved", "تم حفظ المعايرة", "Étalonnage enregistré"),
            ["calibfail"] = L("Could not read the touches. Try again.", "تعذرت قراءة اللمسات. حاول مجددا.", "Touches illisibles. Réessayez."),
            ["calibnoboard"] = L("No board detected: plug in the board USB cable.", "لم يتم العثور على لوحة: وصّل كابل USB.", "Aucun tableau détecté : branchez le câble USB."),
            ["calibghost"] = L("Side boards: use the board data only and ignore the duplicate Windows touch (fixes double lines)",
                "السبورات الجانبية: استخدم بيانات السبورة فقط وتجاهل اللمس المكرر من ويندوز (يحل مشكلة الخط المزدوج)",
                "Tableaux latéraux : utiliser uniquement les données du tableau et ignorer le toucher Windows en double (corrige les traits doubles)"),
            ["trayopen"] = L("Show / hide Digital Panel", "إظهار / إخفاء Digital Panel", "Afficher / masquer Digital Panel"),
            ["smartunsure"] = L("Not sure, kept your writing. Did you mean:", "غير متأكد، أبقيت كتابتك. هل تقصد:", "Pas sûr, écriture conservée. Vouliez-vous dire :"),
            ["smartuse"] = L("Use it", "استخدمه", "Utiliser"),
            ["collectsamples"] = L("Save my AI pen writing samples on this PC (to measure and improve recognition; nothing is sent anywhere)",
                "احفظ عينات كتابتي بقلم AI على هذا الجهاز (لقياس وتحسين التعرف؛ لا يُرسل شيء)", "Enregistrer mes échantillons d'écriture sur ce PC (pour mesurer et améliorer la reconnaissance ; rien n'est envoyé)"),
            ["opensamples"] = L("Open samples folder", "فتح مجلد العينات", "Ouvrir le dossier des échantillons"),
            ["live"] = L("Write on screen", "اكتب على الشاشة", "Écrire sur l'écran"),
            ["livemouse"] = L("Mouse", "الماوس", "Souris"),
            ["livepen"] = L("Pen", "قلم", "Stylo"),
            ["liveclear"] = L("Clear", "مسح الكل", "Effacer"),
            ["livesave"] = L("To board", "إلى السبورة", "Au tableau"),
            ["livesaved"] = L("Saved", "تم الحفظ", "Enregistré"),
            ["pdfsave"] = L("Save in file", "حفظ في الملف", "Enregistrer"),
            ["pdfasksave"] = L("Save the writing into the PDF file?", "هل تحفظ الكتابة في ملف PDF؟", "Enregistrer l'écriture dans le fichier PDF ?"),
            ["pdfopenfailed"] = L("This PDF could not be opened.", "تعذر فتح ملف PDF هذا.", "Impossible d'ouvrir ce PDF."),
            ["pdfsavefailed"] = L("The writing could not be saved.", "تعذر حفظ الكتابة.", "Impossible d'enregistrer l'écriture."),
            ["pdfsamefailed"] = L("The file is open in another program or cannot be changed. Choose where to save a copy with the writing.", "الملف مفتوح في برنامج آخر أو لا يمكن تعديله. اختر مكانا لحفظ نسخة بالكتابة.", "Le fichier est ouvert dans un autre programme ou ne peut pas être modifié. Choisissez où enregistrer une copie avec l'écriture."),
            ["pdfmove"] = L("Move", "تحريك", "Déplacer"),
            ["pdfzoomin"] = L("Bigger", "تكبير", "Agrandir"),
            ["pdfzoomout"] = L("Smaller", "تصغير", "Réduire"),
            ["pdfwritten"] = L("written", "مكتوب", "annoté"),
            ["calculate"] = L("Calculate", "احسب", "Calculer"),
            ["mathpen"] = L("Math pen", "قلم الحساب", "Stylo calcul"),
            ["mathpenhint"] = L("Write a sum then =, or numbers under each other with a line under them, then tap Calculate", "اكتب عملية ثم = ، أو أرقاما تحت بعض وتحتها خط، ثم اضغط احسب", "Écrivez une opération puis =, ou des nombres les uns sous les autres avec un trait dessous, puis touchez Calculer"),
            ["mathdeg"] = L("Angles in degrees", "الزوايا بالدرجات", "Angles en degrés"),
            ["smartnomath"] = L("That is not numbers or maths signs, kept your writing", "هذه ليست أرقاما أو رموزا رياضية، أبقيت كتابتك", "Ce ne sont pas des chiffres ou des signes, écriture conservée"),
            ["handeraser"] = L("A wide touch (side or back of the hand) rubs out", "اللمس العريض (جانب أو ظهر اليد) يمسح", "Un contact large (côté ou dos de la main) efface"),
            ["handerasermm"] = L("Width that counts as the hand (mm)", "العرض الذي يُعد يدا (مم)", "Largeur comptée comme la main (mm)"),
            ["sideleft"] = L("Left side", "الجانب الأيسر", "Côté gauche"),
            ["sideright"] = L("Right side", "الجانب الأيمن", "Côté droit"),
            ["zoom"] = L("Zoom", "تكبير", "Zoom"),
            ["zoomreset"] = L("100%", "100%", "100%"),
            ["zoomhint"] = L("Hand mode: drag to move the page, pinch with two fingers to zoom. Tap Zoom again to write.",
                "وضع اليد: اسحب لتحريك الصفحة، واقرص بإصبعين للتكبير. اضغط تكبير مرة أخرى للكتابة.",
                "Mode main : glissez pour déplacer la page, pincez pour zoomer. Touchez Zoom à nouveau pour écrire."),
            ["calculator"] = L("Calculator", "آلة حاسبة", "Calculatrice"),
            ["modeoff"] = L("Ink", "حبر", "Encre"),
            ["modetext"] = L("Text", "نص", "Texte"),
            ["askname"] = L("Students write their name (you see it with the phone's address)", "الطالب يكتب اسمه (يظهر لك مع عنوان الموبايل)", "Les élèves écrivent leur nom (vous le voyez avec l'adresse du téléphone)"),
            ["voteboardpic"] = L("Keep a picture of the board with the results", "حفظ صورة السبورة مع النتيجة", "Garder une image du tableau avec les résultats"),
            ["ipadminpw"] = L("Admin password (phone addresses)", "كلمة سر المسؤول (عناوين الموبايلات)", "Mot de passe administrateur (adresses)"),
            ["adminpwhint"] = L("Shows the phones' addresses. At first: admin", "تُظهر عناوين الموبايلات. أول مرة: admin", "Montre les adresses des téléphones. Au début : admin"),
            ["showaddr"] = L("Show addresses", "إظهار العناوين", "Montrer les adresses"),
            ["hideaddr"] = L("Hide addresses", "إخفاء العناوين", "Cacher les adresses"),
            ["wrongpw"] = L("Wrong password", "كلمة السر غير صحيحة", "Mot de passe incorrect"),

            ["oldpw"] = L("Current password", "كلمة السر الحالية", "Mot de passe actuel"),
            ["newpw"] = L("New password", "كلمة السر الجديدة", "Nouveau mot de passe"),
            ["newpw2"] = L("New password again", "كلمة السر الجديدة مرة أخرى", "Nouveau mot de passe encore"),
            ["pwshort"] = L("At least 4 characters", "4 حروف على الأقل", "Au moins 4 caractères"),
            ["pwdiffer"] = L("The two passwords are not the same", "كلمتا السر غير متطابقتين", "Les deux mots de passe diffèrent"),
            ["pwchanged"] = L("Password changed", "تم تغيير كلمة السر", "Mot de passe changé"),
            ["anonvoter"] = L("No name", "بدون اسم", "Sans nom"),
            ["attendance"] = L("Attendance", "الحضور", "Présence"),
            ["atttitle"] = L("Class or meeting name", "اسم الحصة أو الاجتماع", "Nom du cours ou de la réunion"),
            ["attcode"] = L("Code", "الرمز", "Code"),
            ["attrotating"] = L("A code that changes every 30 seconds (in the QR)", "رمز يتغير كل 30 ثانية (داخل الـ QR)", "Un code qui change toutes les 30 secondes (dans le QR)"),
            ["attrotatinghint"] = L("Students type the code from the board: a photo of the QR sent to someone outside is not enough", "الطلاب يكتبون الرمز من السبورة، فصورة الـ QR المبعوتة لحد برا الفصل لا تكفي", "Les élèves tapent le code du tableau : une photo du QR envoyée dehors ne suffit pas"),
            ["attevery"] = L("Every %d s", "يتغير كل %d ث", "Toutes les %d s"),
            ["attfixed"] = L("A fixed code you choose", "رمز ثابت تختاره", "Un code fixe de votre choix"),
            ["attfixedhint"] = L("Students type it from the board", "الطلاب يكتبوه من السبورة", "Les élèves le tapent depuis le tableau"),
            ["attcodeneed"] = L("Write a code of 4 to 8 digits", "اكتب رمزاً من 4 إلى 8 أرقام", "Écrivez un code de 4 à 8 chiffres"),
            ["startatt"] = L("Start attendance", "ابدأ الحضور", "Démarrer la présence"),
            ["attchanges"] = L("Changes in", "يتغير بعد", "Change dans"),
            ["attpresent"] = L("in", "حاضر", "présents"),
            ["attleft"] = L("out", "انصرف", "partis"),
            ["attlist"] = L("Names", "الأسماء", "Noms"),
            ["endatt"] = L("End", "إنهاء", "Terminer"),
            ["attended"] = L("Attendance ended", "انتهى الحضور", "Présence terminée"),
            ["attadd"] = L("Add names by hand (one per line)", "إضافة أسماء يدوياً (اسم في كل سطر)", "Ajouter des noms à la main (un par ligne)"),
            ["attaddbtn"] = L("Add", "إضافة", "Ajouter"),
            ["attmanual"] = L("written by hand", "كتابة يدوية", "écrit à la main"),
            ["attin"] = L("In", "حضور", "Arrivée"),
            ["attout"] = L("Out", "انصراف", "Départ"),
            ["attremove"] = L("Remove", "حذف", "Retirer"),
            ["attremovehint"] = L("Taken off the list, and this phone cannot check in again.", "يُحذف من الكشف، ولا يستطيع هذا الموبايل التسجيل مرة أخرى.", "Retiré de la liste, et ce téléphone ne peut plus s'enregistrer."),
            ["attreport"] = L("Attendance", "كشف الحضور", "Feuille de présence"),
            ["lastatt"] = L("Last attendance", "آخر حضور", "Dernière présence"),
            ["voterslist"] = L("Who voted", "من صوّت", "Qui a voté"),
            ["removevote"] = L("Remove", "حذف", "Retirer"),
            ["removevotehint"] = L("The vote stops counting, and this phone cannot vote again in this vote.", "لا يُحسب الصوت بعد الحذف، ولا يستطيع هذا الموبايل التصويت مرة أخرى في هذا التصويت.", "Le vote ne compte plus, et ce téléphone ne peut plus voter dans ce vote."),
            ["phoneaddr"] = L("Phone address:", "عنوان الموبايل:", "Adresse du téléphone :"),

            // smart pen tuning
            ["smartsize"] = L("Text size", "حجم النص", "Taille du texte"),
            ["sizeauto"] = L("As written", "كما كُتب", "Comme écrit"),
            ["smartwait"] = L("Wait after the pen lifts", "الانتظار بعد رفع القلم", "Attente après le stylo levé"),
            ["waitshort"] = L("Short", "قصير", "Courte"),
            ["waitnormal"] = L("Normal", "عادي", "Normale"),
            ["waitlong"] = L("Long", "طويل", "Longue"),
            ["shapehint"] = L("Drag on the board to draw the shape. Tap the shape again to stop.", "اسحب على السبورة لرسم الشكل. اضغط الشكل مرة أخرى للإيقاف.", "Glissez sur le tableau pour dessiner la forme. Touchez-la à nouveau pour arrêter."),
            ["calcsci"] = L("Scientific", "علمية", "Scientifique"),
            ["calcnormal"] = L("Normal", "عادية", "Normale"),
            ["calchistory"] = L("History", "السجل", "Historique"),
            ["openguide"] = L("Open the user guide (PDF)", "فتح دليل الاستخدام (PDF)", "Ouvrir le guide (PDF)"),

            // updates
            ["updatecheck"] = L("Check for updates", "التحقق من التحديثات", "Rechercher des mises à jour"),
            ["updatehint"] = L("Press the button to ask board.thedrabetra.com for the latest version.",
                "اضغط الزر لسؤال board.thedrabetra.com عن أحدث إصدار.", "Appuyez sur le bouton pour demander la dernière version à board.thedrabetra.com."),
            ["updatechecking"] = L("Checking...", "جارٍ التحقق...", "Vérification..."),
            ["uptodate"] = L("Digital Panel is up to date.", "Digital Panel محدّث.", "Digital Panel est à jour."),
            ["updateavail"] = L("New version available", "يتوفر إصدار جديد", "Nouvelle version disponible"),
            ["updatedownload"] = L("Download and install", "تنزيل وتثبيت", "Télécharger et installer"),
            ["updatedownloading"] = L("Downloading and checking the file...", "جارٍ التنزيل وفحص الملف...", "Téléchargement et vérification du fichier..."),
            ["updatemodel"] = L("A better Arabic handwriting pack is available.", "تتوفر حزمة أفضل للخط العربي.", "Un meilleur module d'écriture arabe est disponible."),
            ["updatemodelbtn"] = L("Update Arabic handwriting pack", "تحديث حزمة الخط العربي", "Mettre à jour le module d'écriture arabe"),
            ["updatemodeldone"] = L("Arabic handwriting pack updated.", "تم تحديث حزمة الخط العربي.", "Module d'écriture arabe mis à jour."),
            ["updateoffline"] = L("Could not reach the update site. Check the internet connection and try again.",
                "تعذر الوصول إلى موقع التحديث. تحقق من الإنترنت وحاول مجددا.", "Impossible de joindre le site. Vérifiez la connexion Internet et réessayez."),
            ["updatebad"] = L("The update information could not be verified, so it was ignored.",
                "تعذر التحقق من معلومات التحديث فتم تجاهلها.", "Les informations de mise à jour n'ont pas pu être vérifiées et ont été ignorées."),
            ["updateauto"] = L("Check for updates when Digital Panel starts (once a day, quietly)",
                "التحقق من التحديثات عند بدء Digital Panel (مرة يوميا وبهدوء)", "Rechercher au démarrage (une fois par jour, discrètement)"),
            ["updateprivacy"] = L("Off by default. Digital Panel only contacts board.thedrabetra.com when you press Check or turn this on, and sends no personal data. Every update is signed and checked before it is used.",
                "معطّل افتراضيا. لا يتصل Digital Panel بـ board.thedrabetra.com إلا عند الضغط على التحقق أو تفعيل هذا الخيار، ولا يرسل أي بيانات شخصية. كل تحديث موقّع ويُفحص قبل استخدامه.",
                "Désactivé par défaut. Digital Panel ne contacte board.thedrabetra.com que si vous appuyez sur Rechercher ou activez ceci, sans données personnelles. Chaque mise à jour est signée et vérifiée."),

            ["uploadsamples"] = L("Send my samples to DrabeTra", "إرسال عيناتي إلى DrabeTra", "Envoyer mes échantillons à DrabeTra"),
            ["uploadagree"] = L("I agree, send", "أوافق، أرسل", "J'accepte, envoyer"),
            ["uploadnone"] = L("There are no saved samples yet. Turn on 'Save my AI pen writing samples', write some words, then come back.",
                "لا توجد عينات محفوظة بعد. فعّل «احفظ عينات كتابتي» واكتب بعض الكلمات ثم عد.",
                "Aucun échantillon enregistré. Activez « Enregistrer mes échantillons », écrivez quelques mots, puis revenez."),
            ["uploaddone"] = L("Thank you. Samples sent:", "شكرا لك. العينات المرسلة:", "Merci. Échantillons envoyés :"),
            ["uploadfail"] = L("Could not send:", "تعذر الإرسال:", "Envoi impossible :"),
            ["uploadconsent"] = L("Help improve handwriting recognition.\n\nIf you agree, Digital Panel sends the saved AI pen samples to board.thedrabetra.com: the pen strokes of each word, the text Digital Panel read, whether it was kept or undone, the app version and a random installation number.\n\nNothing else is sent: no names, notes, pictures, screenshots, school or computer identity.\n\nOnly do this if you are allowed to share the writing, especially when students wrote it. Samples are used only to improve Digital Panel's recognition and are kept for at most one year. You can stop at any time by not pressing the button. To delete what was sent, contact DrabeTra with your installation number.",
                "ساعدنا في تحسين التعرف على الكتابة اليدوية.\n\nإذا وافقت، يرسل Digital Panel العينات المحفوظة من قلم AI إلى board.thedrabetra.com: خطوط القلم لكل كلمة، والنص الذي قرأه Digital Panel، وهل تم قبوله أو التراجع عنه، ورقم الإصدار، ورقما عشوائيا للتثبيت.\n\nلا يُرسل أي شيء آخر: لا أسماء ولا ملاحظات ولا صور ولا لقطات شاشة ولا هوية المدرسة أو الجهاز.\n\nافعل ذلك فقط إذا كان مسموحا لك بمشاركة الكتابة، خاصة إذا كتبها طلاب. تُستخدم العينات فقط لتحسين تعرف Digital Panel وتُحفظ لمدة سنة على الأكثر. يمكنك التوقف في أي وقت بعدم الضغط على الزر. لحذف ما أُرسل تواصل مع DrabeTra برقم التثبيت.",
                "Aidez à améliorer la reconnaissance de l'écriture.\n\nSi vous acceptez, Digital Panel envoie les échantillons enregistrés du stylo IA à board.thedrabetra.com : les tracés de chaque mot, le texte lu, s'il a été gardé ou annulé, la version de l'application et un numéro d'installation aléatoire.\n\nRien d'autre n'est envoyé : ni noms, ni notes, ni images, ni captures, ni identité de l'école ou de l'ordinateur.\n\nNe le faites que si vous avez le droit de partager l'écriture, surtout si elle vient d'élèves. Les échantillons servent uniquement à améliorer la reconnaissance et sont conservés au plus un an. Vous pouvez arrêter à tout moment en n'appuyant pas sur le bouton. Pour supprimer ce qui a été envoyé, contactez DrabeTra avec votre numéro d'installation."),

            ["phonehelp"] = L("The phone cannot open the link? Check it is on the same Wi-Fi, then allow phones through Windows Firewall (Windows asks permission once).",
                "الهاتف لا يفتح الرابط؟ تأكد أنه على نفس الواي فاي ثم اسمح للهواتف عبر جدار حماية ويندوز (يطلب ويندوز الإذن مرة واحدة).",
                "Le téléphone n'ouvre pas le lien ? Vérifiez qu'il est sur le même Wi-Fi, puis autorisez les téléphones dans le pare-feu Windows (une permission demandée une fois)."),
            ["phonefix"] = L("Allow phones (Windows Firewall)", "السماح للهواتف (جدار الحماية)", "Autoriser les téléphones (pare-feu)"),
            ["phonefixed"] = L("Done. Scan the code again.", "تم. امسح الرمز مرة أخرى.", "Terminé. Scannez à nouveau le code."),
            ["phonenotfixed"] = L("Windows did not allow the change. Ask whoever manages this PC to allow Digital Panel Server in the firewall.", "لم يسمح ويندوز بالتغيير. اطلب ممن يدير هذا الجهاز السماح لـ Digital Panel Server في جدار الحماية.", "Windows n'a pas autorisé le changement. Demandez à l'administrateur d'autoriser Digital Panel Server dans le pare-feu."),
            ["adminpw"] = L("Admin page password", "كلمة مرور صفحة الإدارة", "Mot de passe de la page d'administration"),
            ["adminpwnone"] = L("The server has not started yet. Press Share or Vote once and it sets itself up.", "لم يبدأ الخادم بعد. اضغط مشاركة أو تصويت مرة واحدة وسيجهز نفسه.", "Le serveur n'a pas encore démarré. Appuyez sur Partager ou Vote et il se configure seul."),
            ["openadmin"] = L("Open the admin page (optional)", "فتح صفحة الإدارة (اختياري)", "Ouvrir la page d'administration (facultatif)"),

            ["recheck"] = L("Re-check", "إعادة الفحص", "Revérifier"),
            ["aigrp"] = L("Handwriting & AI", "الكتابة اليدوية والذكاء الاصطناعي", "Écriture & IA"),
            ["selection"] = L("Selection", "التحديد", "Sélection"),
            ["wholepage"] = L("Whole page", "الصفحة كاملة", "Page entière"),
            ["offlineok"] = L("Recognition works offline", "التعرف يعمل دون إنترنت", "La reconnaissance fonctionne hors ligne"),
            ["engauto"] = L("Automatic (best available)", "تلقائي (الأفضل المتاح)", "Automatique (le meilleur disponible)"),
            ["engink"] = L("Windows handwriting (offline)", "خط اليد في ويندوز (دون إنترنت)", "Écriture Windows (hors ligne)"),
            ["engbuiltin"] = L("Built-in Arabic handwriting (offline)", "قارئ الخط العربي المدمج (دون إنترنت)", "Écriture arabe intégrée (hors ligne)"),
            ["engocr"] = L("Windows OCR (offline, neat/printed)", "قارئ ويندوز OCR (دون إنترنت، خط واضح)", "OCR Windows (hors ligne, écriture soignée)"),
            ["engai"] = L("Cloud AI (optional, needs internet)", "ذكاء اصطناعي سحابي (اختياري، يتطلب إنترنت)", "IA en ligne (optionnelle, internet requis)"),
            ["recognize"] = L("Recognise", "تعرّف", "Reconnaître"),
            ["working"] = L("Working…", "جارٍ العمل…", "En cours…"),
            ["aihelpers"] = L("Optional AI helpers", "مساعدات الذكاء الاصطناعي الاختيارية", "Aides IA optionnelles"),
            ["aion"] = L("provider set", "تم إعداد المزود", "fournisseur configuré"),
            ["aioff"] = L("off — everything else still works offline", "متوقف — كل شيء آخر يعمل دون إنترنت", "désactivé — le reste fonctionne hors ligne"),
            ["insertastext"] = L("Insert as text box", "إدراج كمربع نص", "Insérer en zone de texte"),
            ["exportword"] = L("Export to Word", "تصدير إلى Word", "Exporter vers Word"),
            ["quizhint"] = L("Review the questions. The tick marks the correct answer. Start any question as a live vote.", "راجع الأسئلة. العلامة تدل على الإجابة الصحيحة. يمكن بدء أي سؤال كتصويت مباشر.", "Vérifiez les questions. La coche indique la bonne réponse. Lancez une question en vote en direct."),
            ["asvote"] = L("Start as vote", "ابدأ كتصويت", "Lancer en vote"),
            ["aiinfo"] = L("OPTIONAL. Digital Panel works fully offline and on your local network. Fill this in only if you want cloud help: Arabic/English/French handwriting reading when the Windows pack is missing, solve & explain, translate, summary and quiz.", "اختياري. يعمل Digital Panel بالكامل دون إنترنت وعلى الشبكة المحلية. أكمل هذا فقط إن أردت مساعدة سحابية: قراءة الخط اليدوي عند غياب حزمة ويندوز، الحل والشرح، الترجمة، الملخص والاختبار.", "OPTIONNEL. Digital Panel fonctionne entièrement hors ligne et sur le réseau local. Remplissez ceci seulement pour l'aide en ligne : lecture de l'écriture si le pack Windows manque, résolution, traduction, résumé et quiz."),
            ["aiprovider"] = L("AI provider", "مزود الذكاء الاصطناعي", "Fournisseur d'IA"),
            ["aioffopt"] = L("Off (offline only)", "متوقف (دون إنترنت فقط)", "Désactivé (hors ligne)"),
            ["aiopenai"] = L("OpenAI-compatible (also local servers)", "متوافق مع OpenAI (ويشمل الخوادم المحلية)", "Compatible OpenAI (serveurs locaux inclus)"),
            ["aiallow"] = L("I allow sending the selected handwriting / text to this provider", "أسمح بإرسال الكتابة/النص المحدد إلى هذا المزود", "J'autorise l'envoi de l'écriture / du texte sélectionné à ce fournisseur"),
            ["recstatus"] = L("Offline recognisers on this PC", "أدوات التعرف دون إنترنت في هذا الجهاز", "Reconnaissance hors ligne sur ce PC"),
            ["openlang"] = L("Windows language settings (add handwriting packs)", "إعدادات اللغة في ويندوز (إضافة حزم الخط اليدوي)", "Paramètres de langue Windows (packs d'écriture)"),
            ["exportword2"] = L("Word (.docx) — text + page images", "Word (.docx) — نص + صور الصفحات", "Word (.docx) — texte + images"),
            ["offline"] = L("AI is not configured or offline.", "الذكاء الاصطناعي غير مُعدّ أو غير متصل.", "IA non configurée ou hors ligne."),
        };
}
