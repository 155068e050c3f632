/*
 * Holds the setup program's English-to-French string table and the current language choice, and
 * turns English interface and status text into French when French is selected. Select sets the
 * language and matches the calling thread's UI culture to it. T translates whole strings by exact
 * lookup. Detail also handles messages that carry a component prefix, or that start with a known
 * phrase followed by variable text such as a path. English is the default, and text without an
 * entry passes through unchanged, so callers can send every string through these methods. Both
 * lookups read Language at call time, so text fetched before Select stays in the earlier language.
 */
using System;
using System.IO.Compression;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
/// <summary>
/// Static, process-wide state: Language is shared by every thread. Select changes the UI culture
/// only on the thread that calls it.
/// </summary>
static class UiText {
    /// <summary>
    /// Derived from Language on each read rather than stored, so it can never disagree with
    /// Language. Both lookups test it first, so English mode skips the dictionary entirely.
    /// </summary>
    internal static bool French { get { return Language == "fr"; } }
    /// <summary>
    /// The private setter means only Select can change the language. The initializer makes English
    /// the default, so until Select runs with "fr", T and Detail return their input unchanged.
    /// </summary>
    internal static string Language { get; private set; } = "en";
    /// <summary>
    /// Keys are the exact English texts, including leading "\r\n" pairs and trailing spaces, and
    /// the ordinal comparer makes matching case- and culture-sensitive: "cancel" or "Cancel " would
    /// not find "Cancel". Keys that end in a space are also used by Detail as fixed prefixes
    /// followed by variable text. The file-dialog filter entry keeps its "|*.iso;*.zip" pattern
    /// half unchanged, because only the description before the bar is shown to the user. The
    /// collection initializer calls Add for each pair, so a repeated key would throw when the class
    /// is first used.
    /// </summary>
    private static readonly Dictionary<string,string> FrenchText = new Dictionary<string,string>(StringComparer.Ordinal) {
        { "Welcome", "Bienvenue" },
        { "Install", "Installer" },
        { "Repair Existing Installation", "Réparer une installation" },
        { "Uninstall…", "Désinstaller…" },
        { "Exit", "Quitter" },
        { "Back", "Retour" },
        { "Continue", "Continuer" },
        { "Cancel", "Annuler" },
        { "Decline", "Refuser" },
        { "Finish", "Terminer" },
        { "No", "Non" },
        { "Install a new copy, check and repair an existing installation, or remove the program. Uninstall keeps saved data unless you choose to remove it.", "Installez une nouvelle copie, vérifiez et réparez une installation existante ou désinstallez le programme. Les sauvegardes sont conservées sauf si vous choisissez de les supprimer." },
        { "Game Source", "Média du jeu" },
        { "Choose the recognised Hi-Rez freeware ISO or a ZIP containing that ISO. Setup checks the contents before continuing.", "Choisissez l’image ISO du jeu proposée par Hi-Rez ou un ZIP qui la contient. L’installation en vérifie le contenu avant de continuer." },
        { "Select the Hi-Rez freeware game source", "Sélectionnez le média du jeu proposé par Hi-Rez" },
        { "Game source (*.iso;*.zip)|*.iso;*.zip", "Média du jeu (*.iso;*.zip)|*.iso;*.zip" },
        { "Validate and Continue", "Vérifier et continuer" },
        { "Select the ISO or ZIP first.", "Sélectionnez d’abord l’ISO ou le ZIP." },
        { "View Installation Log", "Voir le journal" },
        { "Installation Location", "Dossier d’installation" },
        { "Install for the current Windows user. Choose the final folder. Programs and saved games are stored in separate subfolders.", "Installation pour l’utilisateur Windows actuel. Choisissez le dossier final. Le programme et les sauvegardes sont dans des sous-dossiers distincts." },
        { "Select the final installation folder", "Sélectionnez le dossier d’installation final" },
        { "Create New Folder", "Créer un dossier" },
        { "Check Location", "Vérifier le dossier" },
        { "Select the parent of the new folder", "Sélectionnez le dossier parent" },
        { "Create a folder inside:\r\n", "Créer un dossier dans :\r\n" },
        { "New folder name", "Nom du nouveau dossier" },
        { "Use This Folder", "Utiliser ce dossier" },
        { "Setup will create the selected folder when you install.", "Le dossier choisi sera créé au moment de l’installation." },
        { "Enter a valid Windows folder name.", "Saisissez un nom de dossier Windows valide." },
        { "The parent folder no longer exists.", "Le dossier parent n’existe plus." },
        { "An item with that name already exists. Use Browse to select an existing folder.", "Ce nom est déjà utilisé. Sélectionnez un dossier existant avec Parcourir." },
        { "Requirements", "Configuration requise" },
        { "Setup checks Windows x64, .NET Framework 4.8, Media Foundation and Windows tar. Python, dgVoodoo2 and the build tools are included and checked against the package manifest.", "L’installation vérifie Windows x64, .NET Framework 4.8, Media Foundation et l’outil tar de Windows. Python, dgVoodoo2 et les outils de préparation intégrés sont vérifiés à l’aide du manifeste du paquet." },
        { "Select the pinned offline FFmpeg archive", "Sélectionnez l’archive FFmpeg hors ligne attendue" },
        { "FFmpeg ZIP (optional). Leave blank to download the pinned release during installation.", "ZIP FFmpeg (facultatif). Laissez vide pour télécharger la version prévue pendant l’installation." },
        { "Windows requirements check passed.", "Configuration Windows vérifiée." },
        { "Review Installation", "Vérifier les choix" },
        { "Ready to Install", "Prêt à installer" },
        { "Destination: ", "Destination : " },
        { "\r\nGame source: ", "\r\nMédia du jeu : " },
        { "\r\nFFmpeg: ", "\r\nFFmpeg : " },
        { "Download the pinned release", "Télécharger la version prévue" },
        { "\r\nSetup verifies the installed files and restores missing selected shortcuts. Saved games are retained.", "\r\nLes fichiers installés sont vérifiés et les raccourcis manquants sélectionnés sont rétablis. Les sauvegardes sont conservées." },
        { "Uninstall Options", "Options de désinstallation" },
        { "\r\nChoose whether to keep the Data folder. Keeping saved data is the default.", "\r\nChoisissez si vous souhaitez conserver le dossier Data. Les sauvegardes sont conservées par défaut." },
        { "Remove program and keep saved data", "Supprimer le programme et conserver les sauvegardes" },
        { "Remove program and saved data", "Supprimer le programme et les sauvegardes" },
        { "Create a desktop shortcut", "Créer un raccourci sur le Bureau" },
        { "Create a Start Menu shortcut", "Créer un raccourci dans le menu Démarrer" },
        { "Campaign import is optional.", "L’importation de campagne est facultative." },
        { "Import from: ", "Importer depuis : " },
        { "Clear Import Selection", "Annuler la sélection" },
        { "Import Existing Data…", "Importer les données existantes…" },
        { "Select the old Data folder or a backup of that folder.", "Sélectionnez l’ancien dossier Data ou une copie de sauvegarde de ce dossier." },
        { "Verify and Repair", "Vérifier et réparer" },
        { "Continue Uninstall", "Continuer la désinstallation" },
        { "Installing", "Installation en cours" },
        { "Repairing", "Réparation en cours" },
        { "Uninstalling", "Désinstallation en cours" },
        { "Program and saved data removed.", "Programme et sauvegardes supprimés." },
        { "Program removed. Your saved games remain in:\r\n", "Programme supprimé. Les sauvegardes sont conservées dans :\r\n" },
        { "Installation complete.", "Installation terminée." },
        { "Installation verified.", "Installation vérifiée." },
        { "\r\nInstallation-folder shortcut: ", "\r\nRaccourci du dossier d’installation : " },
        { "\r\nDesktop shortcut verified.", "\r\nRaccourci du Bureau vérifié." },
        { "\r\nStart Menu shortcut verified.", "\r\nRaccourci du menu Démarrer vérifié." },
        { "Launch EarthSiege II: Resurrection", "Lancer EarthSiege II: Resurrection" },
        { "Open Installation Folder", "Ouvrir le dossier d’installation" },
        { "Cancel Operation", "Annuler l’opération" },
        { "Operation cancelled safely.", "L’opération a été annulée sans risque." },
        { "Cancellation requested. Setup is waiting for a safe stopping point.", "Annulation demandée. L’installation attend de pouvoir s’arrêter sans risque." },
        { "The log becomes available after the first setup check.", "Le journal sera disponible après la première vérification." },
        { "Windows could not open the selected item. ", "Windows n’a pas pu ouvrir l’élément sélectionné. " },
        { "Browse…", "Parcourir…" },
        { "Selected path", "Chemin sélectionné" },
        { "License Agreement", "Contrat de licence d’utilisation" },
        { "Both complete agreements are available below. You may read or save either version without accepting.", "Les deux versions intégrales sont accessibles ci-dessous. Vous pouvez lire ou enregistrer l’une ou l’autre sans accepter le contrat." },
        { "Agreement text", "Texte du contrat" },
        { "I choose the English version of this agreement and accept its terms.", "J’accepte les conditions du contrat de licence." },
        { "Save the agreement", "Enregistrer le contrat" },
        { "Agreement copy saved.", "Copie du contrat enregistrée." },
        { "The copy was not saved. ", "La copie n’a pas été enregistrée. " },
        { "Choose a full path for a new copy.", "Choisissez le chemin complet d’une nouvelle copie." },
        { "Choose a new file in an existing folder.", "Choisissez un nouveau fichier dans un dossier existant." },
        { "Choose an ordinary local folder for the agreement copy.", "Choisissez un dossier local ordinaire pour la copie du contrat." },
        { "Permanently remove saved data?", "Supprimer définitivement les sauvegardes ?" },
        { "Permanently delete all saved games, profiles, settings and other files in:\r\n", "Supprimer définitivement les sauvegardes, profils, paramètres et autres fichiers dans :\r\n" },
        { "\r\n\r\nThis cannot be undone.", "\r\n\r\nCette action est irréversible." },
        { "Yes, remove saved data", "Oui, supprimer les sauvegardes" },
        { "Uninstall from:\r\n", "Désinstaller depuis :\r\n" },
        { "\r\nChoose whether to keep the saved data.", "\r\nChoisissez si vous souhaitez conserver les sauvegardes." },
        { "The program and saved data were removed.", "Le programme et les sauvegardes ont été supprimés." },
        { "The program was removed. Saved games and preferences remain in:\r\n", "Le programme a été supprimé. Les sauvegardes et les préférences restent dans :\r\n" },
        { "\r\n\r\nLog: ", "\r\n\r\nJournal : " },
        { "Preparing setup", "Préparation de l’installation" },
        { "Checking Windows requirements", "Vérification de la configuration Windows" },
        { "Extracting the setup package", "Extraction du paquet d’installation" },
        { "Verifying the bundled setup components", "Vérification des composants inclus" },
        { "Starting install", "Démarrage de l’installation" },
        { "Starting repair", "Démarrage de la réparation" },
        { "Starting validate media", "Vérification du média" },
        { "Starting validate location", "Vérification du dossier" },
        { "Starting validate codecs", "Vérification des codecs" },
        { "Verifying the installation-folder shortcut", "Vérification du raccourci du dossier d’installation" },
        { "Registering the Windows uninstaller", "Inscription dans les applications installées de Windows" },
        { "Processing the optional Desktop shortcut", "Traitement du raccourci facultatif du Bureau" },
        { "Processing the optional Start Menu shortcut", "Traitement du raccourci facultatif du menu Démarrer" },
        { "Authenticating the freeware game source", "Authentification du média du jeu" },
        { "Downloading the pinned FFmpeg archive", "Téléchargement de l’archive FFmpeg prévue" },
        { "Verifying and extracting FFmpeg", "Vérification et extraction de FFmpeg" },
        { "Preparing bundled runtimes and program files", "Préparation des composants et fichiers du programme" },
        { "Extracting selected files from the authenticated ISO", "Extraction des fichiers sélectionnés du média authentifié" },
        { "Extracting resource volumes", "Extraction des volumes de ressources" },
        { "Building the English interface resources", "Préparation des ressources de l’interface du jeu en anglais" },
        { "Building and verifying selected game resources", "Préparation et vérification des ressources du jeu" },
        { "Verifying interface assets", "Vérification des ressources de l’interface" },
        { "Converting and verifying cinematics", "Conversion et vérification des cinématiques" },
        { "Building installation catalogues", "Création des catalogues d’installation" },
        { "Generating factory campaign states", "Génération des états de campagne initiaux" },
        { "Copying authenticated game files", "Copie des fichiers authentifiés du jeu" },
        { "Copying the existing campaign and saved games", "Copie de la campagne et des sauvegardes existantes" },
        { "Publishing and verifying the installation", "Mise en place et vérification de l’installation" },
        { "Verifying installed runtime and resources", "Vérification des composants et des ressources installés" },
        { "Verifying imported campaign and save slots", "Vérification de la campagne et des emplacements importés" },
        { "Verifying installed game and shared resources", "Vérification du jeu installé et des ressources partagées" },
        { "Verifying extracted ISO files", "Vérification des fichiers extraits de l’ISO" },
        { "Generating hangar images and panels", "Création des images et des panneaux du hangar" },
        { "Copying generated interface assets", "Copie des ressources d’interface générées" },
        { "Checking the installed program manifest", "Vérification du manifeste du programme installé" },
        { "Select the pinned Unicorn wheel", "Sélectionnez l’archive Unicorn prévue" },
        { "Required: get the exact Unicorn wheel from PyPI…", "Obligatoire : obtenir l’archive Unicorn exacte sur PyPI…" },
        { "Select the pinned Unicorn wheel from PyPI before installing.", "Sélectionnez l’archive Unicorn prévue provenant de PyPI avant d’installer." },
        { "The selected Unicorn wheel does not match the pinned upstream file.", "L’archive Unicorn sélectionnée ne correspond pas au fichier officiel prévu." },
        { "Starting validate unicorn", "Vérification de l’archive Unicorn" },
        { "Verifying the separately supplied Unicorn wheel", "Vérification de l’archive Unicorn fournie séparément" },
        { "Version 1.0 — Independent project by BrisaTia.", "Version 1.0 — Projet indépendant de BrisaTia." },
        { "Enter the full path of the final local installation folder.", "Saisissez le chemin complet du dossier d’installation local final." },
        { "64-bit Windows is required.", "Windows 64 bits est nécessaire." },
        { "Run setup as a standard Windows user.", "Lancez l’installation comme utilisateur Windows standard." },
        { "Install .NET Framework 4.8 or later before continuing.", "Installez .NET Framework 4.8 ou une version ultérieure avant de continuer." },
        { "Required Windows component is missing: ", "Composant Windows requis manquant : " },
        { "A redirected path was left in place: ", "Un chemin redirigé a été laissé en place : " },
        { "A redirected path is not supported: ", "Chemin redirigé non pris en charge : " },
        { "Select the full local installation path.", "Sélectionnez le chemin complet du dossier local." },
        { "Select the final installation folder on a local fixed drive.", "Sélectionnez le dossier d’installation final sur un disque local fixe." },
        { "Setup leaves OneDrive content in place.", "L’installation ne modifie pas le contenu de OneDrive." },
        { "Run Setup as the Windows user who installed the program.", "Lancez le programme d’installation avec le compte Windows qui a installé le jeu." },
        { "Run the uninstaller as the Windows user who installed the program.", "Lancez le désinstalleur avec le compte Windows qui a installé le programme." },
        { "No verified installation record was found. Any incomplete setup files were left in place.", "Aucune installation vérifiée n’a été trouvée. Les fichiers d’installation incomplets ont été laissés en place." },
        { "This folder does not match a supported installation and its program manifest.", "Ce dossier ne correspond pas à une installation prise en charge et à son manifeste." },
        { "The profile binding differs from the installation record.", "Le lien avec le profil ne correspond pas au registre de l’installation." },
        { "The installed candidate manifest differs from the installation record.", "Le manifeste installé ne correspond pas au registre de l’installation." },
        { "Close the game and its launcher before uninstalling.", "Fermez le jeu et son lanceur avant de désinstaller." },
        { "The copied uninstaller or its launch path could not be verified.", "La copie du désinstalleur ou son chemin de lancement n’a pas pu être vérifié." },
        { "Close the original uninstaller and try again.", "Fermez le désinstalleur d’origine, puis réessayez." },
        { "The temporary uninstaller did not verify.", "La vérification du désinstalleur temporaire a échoué." },
        { "Saved data directory is missing.", "Le dossier des sauvegardes est introuvable." },
        { "Both active and previously retired program folders exist. No files were removed.", "Les dossiers du programme actif et du programme précédemment retiré existent tous les deux. Aucun fichier n’a été supprimé." },
        { "The native preferences could not be verified. No program files were removed.", "Les préférences du jeu n’ont pas pu être vérifiées. Aucun fichier du programme n’a été supprimé." },
        { "Saved data changed while uninstalling. Unlisted files were left in place.", "Les sauvegardes ont changé pendant la désinstallation. Les fichiers non répertoriés sont restés en place." },
        { "Saved data changed while uninstalling. The Data folder was left in place.", "Les sauvegardes ont changé pendant la désinstallation. Le dossier Data est resté en place." },
        { "Windows checks need attention", "Vérifications Windows à compléter" },
        { "Check Again", "Vérifier de nouveau" },
        { "Advanced Offline Installation", "Installation hors ligne avancée" },
        { "Use automatic downloads instead", "Utiliser plutôt le téléchargement automatique" },
        { "Choose the three official archives to install without downloading dependencies.", "Choisissez les trois archives officielles pour installer sans télécharger de dépendances." },
        { "FFmpeg archive (ZIP)", "Archive FFmpeg (ZIP)" },
        { "Unicorn archive (WHL)", "Archive Unicorn (WHL)" },
        { "Choose all three local archives before continuing.", "Choisissez les trois archives locales avant de continuer." },
        { "\r\nWhen you select Install, Setup will download FFmpeg from GitHub and Unicorn and Frida from PyPI (about 147 MB total).", "\r\nSi vous choisissez Installer, le programme téléchargera FFmpeg sur GitHub ainsi qu’Unicorn et Frida sur PyPI (environ 147 Mo au total)." },
        { "\r\nOffline: all three dependency files will be checked locally. No dependency downloads.", "\r\nMode hors ligne : les trois fichiers seront vérifiés localement. Aucun téléchargement." },
        { "Frida archive (WHL)", "Archive Frida (WHL)" },
        { "Select the pinned Frida wheel", "Sélectionnez l’archive Frida prévue" },
        { "Choose online download or supply the official Frida file.", "Choisissez le téléchargement ou fournissez l’archive Frida officielle." },
        { "The Frida wheel was not found. Select the official file again.", "L’archive Frida est introuvable. Sélectionnez de nouveau le fichier officiel." },
        { "Downloading Frida from PyPI", "Téléchargement de Frida sur PyPI" },
        { "Verifying the Frida wheel", "Vérification de l’archive Frida" },
        { "Installing verified Frida files", "Installation des fichiers Frida vérifiés" },
        { "Installed Frida files are missing or damaged. Back up Data, uninstall with Keep saved data, then run the matching Setup to reinstall.", "Des fichiers Frida installés sont manquants ou endommagés. Sauvegardez Data, désinstallez en choisissant de conserver les sauvegardes, puis réinstallez avec l’installateur correspondant." },
        { "Downloading Unicorn from PyPI", "Téléchargement d’Unicorn sur PyPI" },
        { "Verifying the Unicorn file", "Vérification du fichier Unicorn" },
        { "FFmpeg is unavailable or did not pass verification. Check your internet connection and retry, or use Advanced Offline Installation with the official archive.", "FFmpeg est indisponible ou n’a pas pu être vérifié. Vérifiez votre connexion et réessayez, ou utilisez l’installation hors ligne avancée avec l’archive officielle." },
        { "The HTTPS certificate could not be verified. Check the Windows date and time or use Advanced Offline Installation with the official archive.", "Impossible de vérifier le certificat HTTPS. Vérifiez la date et l’heure dans Windows ou utilisez l’installation hors ligne avancée avec l’archive officielle." },
        { "The secure download could not be reached or completed. Check Internet and proxy settings, retry, or use Advanced Offline Installation.", "Le téléchargement sécurisé a échoué. Vérifiez la connexion Internet et le proxy, réessayez ou utilisez l’installation hors ligne avancée." },
        { "The file does not match the required size, SHA-256 or archive format. Retry or select the exact official archive in Advanced Offline Installation.", "La taille, l’empreinte SHA-256 ou le format du fichier ne correspond pas à l’archive attendue. Réessayez ou sélectionnez l’archive officielle exacte dans l’installation hors ligne avancée." },
        { "The installer's certificate bundle is missing or damaged. Use an intact copy of Setup or select Advanced Offline Installation.", "Le lot de certificats de l’installateur est manquant ou endommagé. Utilisez une copie intacte du programme d’installation ou choisissez l’installation hors ligne avancée." },
        { "Setup could not write the download. Check available space and temporary-folder permissions, or use Advanced Offline Installation.", "Impossible d’écrire le fichier téléchargé. Vérifiez l’espace libre et les permissions du dossier temporaire, ou utilisez l’installation hors ligne avancée." },
        { "Unicorn is unavailable or did not pass verification. Check your internet connection and retry, or use Advanced Offline Installation with the official archive.", "Unicorn est indisponible ou n’a pas pu être vérifié. Vérifiez votre connexion et réessayez, ou utilisez l’installation hors ligne avancée avec l’archive officielle." }
    };
    /// <summary>
    /// Switches the active language; only the exact lowercase codes "fr" and "en" are accepted.
    /// </summary>
    internal static void Select(string language) {
        // Any other value, including null, "FR" or "fr-CA", throws before anything is assigned, so
        // Language and the thread culture keep their previous values.
        if (language != "fr" && language != "en") throw new ArgumentException("Unknown setup language.");
        // Assigned before the culture line, so the French property read there already reflects the
        // new choice.
        Language = language;
        // French maps to the fr-CA culture and English to en-US. Only the current thread's
        // CurrentUICulture changes, so culture-dependent resource lookups on other threads are
        // unaffected by this call.
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(French ? "fr-CA" : "en-US");
    }
    /// <summary>
    /// Exact whole-string lookup. English mode, null input or text with no entry all return the
    /// argument itself, so null stays null and unknown text stays English. The null test must come
    /// before TryGetValue, because a Dictionary lookup with a null key throws. Example: in French,
    /// T("Cancel") gives "Annuler", while T("Cancel Operation") gives "Annuler l'opération" from
    /// its own separate entry.
    /// </summary>
    internal static string T(string text) { string value; return French && text != null && FrenchText.TryGetValue(text, out value) ? value : text; }
    /// <summary>
    /// Translates a status or error message that may have been built at run time. It tries three
    /// rules in order: an exact match, a known component prefix in front of a known message, and a
    /// known phrase ending in a space followed by free text. The first rule that matches decides
    /// the result.
    /// </summary>
    internal static string Detail(string detail) {
        // Same pass-through as T: in English mode, or for null, the input is returned unchanged
        // and the dictionary is never touched.
        if (!French || detail == null) return detail;
        string value;
        // The exact match comes first, so a complete known message is never split by the prefix
        // rules below. A bare key such as "Destination: " is translated here as a whole.
        if (FrenchText.TryGetValue(detail, out value)) return value;
        // Handles messages tagged with a component name, such as "Unicorn: " followed by one of
        // the table's download error texts. The tag is stripped and the rest must be an exact key;
        // the tags are tried in the order listed. If the remainder is not in the table, nothing is
        // returned here and the message moves on to the phrase-prefix loop below.
        foreach (string prefix in new[] { "Unicorn: ", "FFmpeg: ", "Frida: " }) if (detail.StartsWith(prefix, StringComparison.Ordinal) && FrenchText.TryGetValue(detail.Substring(prefix.Length), out value)) return prefix.TrimEnd() + " : " + value;
        // Treats every key ending in a space as a fixed lead-in and appends the rest of the
        // message untranslated. Example: "Required Windows component is missing: tar" becomes
        // "Composant Windows requis manquant : tar". None of the space-ending keys in the table is
        // a prefix of another, so at most one can match, even though dictionary enumeration order
        // is not defined. Keys that end in "\r\n", such as "Create a folder inside:\r\n", are not
        // used as lead-ins here, so a message that starts with one of them and continues with a
        // path is returned unchanged. The whole table is scanned, but only for French messages
        // that the earlier rules missed.
        foreach (KeyValuePair<string,string> pair in FrenchText) if (pair.Key.EndsWith(" ", StringComparison.Ordinal) && detail.StartsWith(pair.Key, StringComparison.Ordinal)) return pair.Value + detail.Substring(pair.Key.Length);
        // A message that no rule recognises is returned in English unchanged, so non-null input
        // always yields a non-null string.
        return detail;
    }
}
