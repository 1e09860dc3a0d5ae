/*
 * Builds a read-only set of user-interface strings for one culture and resolves every one of them
 * when the object is constructed. Five parallel string tables hold the texts by position, and the
 * nested Strings class maps each key to the position it uses in every table. The constructor first
 * turns the requested culture into a fallback chain of cultures. It then asks GetTranslation for
 * each property, and that call walks the chain until some culture's table has a non-null entry at
 * the key's position. The chain climbs through parent cultures and passes through English before
 * the invariant culture. Because all lookups happen up front, a key that no table in the chain can
 * supply makes construction throw, and nothing is resolved on later property access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SSLVPNFrontend.Lang;

/// <summary>
/// Implements ITranslations as plain get-only string properties. Each property is assigned once in
/// the constructor and never changed, so one instance fixes the texts of a single culture for its
/// whole lifetime. Changing language means building a new instance.
/// </summary>
internal sealed class Translations : ITranslations
{
    /// <summary>
    /// Spanish texts. GetTableForCulture returns this table only for a culture whose Name is
    /// exactly "es", so "es-MX" or "es-AR" reach it through their parent "es". As written, no slot
    /// here is null, so a Spanish chain is answered from this table for every key. Position n must
    /// hold the text of the Strings property that returns n. Inserting or removing a single entry
    /// shifts every later text onto the wrong key, and nothing reports it.
    /// </summary>
    private static string[] _resourceTable_es = new[] { /* 0 */
        "Cancelando la conexión", "Información", "Aceptar certificado y conectar", "Gestión de accesos", "VPN SSL/Gestión de accesos", "GESTIÓN DE ACCESOS", "Nombre", "Este nombre ya existe. Ingrese otro.", "Defina un nombre de acceso.", "Utilizar OTP", "Agregar", "Se produjo un error al añadir el acceso", "Añadir un nuevo acceso", "Libreta de direcciones", "({0}) Nombre(s) duplicado(s)", "({0}) Entrada(s) no válida(s)", "({0}) Acceso(s) de montaje automático", "Añadir un acceso VPN", "Avanzado...", "Configuración avanzada", "VPN SSL/Avanzado", "Conectado", "Autenticación", "Error de autenticación", "Error de autenticacion", "Automático", "Conexión automática", "¿Está seguro de que desea modificar el acceso de montaje automático?", "Actualmente tiene un acceso de montaje automático", "La conexión automática permite\nconectarse automáticamente a un\nacceso al iniciar la aplicación", "Anterior", "La contraseña anterior es incorrecta", "Cancelar", "Cancelar", "Cancelar (recomendado)", "Detalles del certificado", "El certificado enviado por el servidor no permite confirmar que la conexión es segura.", "Si se conecta, a partir de ahora el certificado será aceptado para este servidor.", "Sustituir", "Suelte aquí un archivo OVPN", "El tiempo de espera de la solicitud de conexión ha transcurrido", "Error desconocido", "Cerrar", "Nombre común", "Conectar", "Conectado al", "Conectado a", "En la actualidad se está conectando...", "Añadiendo rutas", "Asignando dirección IP", "Autenticación", "Error de autenticación", "Conectado", "Conectándose", "Cerrando", "Obteniendo configuración de VPN", "Esperando el servicio local", "Reconectándose", "Resolviendo la dirección del servidor", "Conexión al servidor", "En espera...", "Conexión a", "Conexión cerrada", "Error al deconectarse del servidor", "Error al conectarse al servidor", "Conexión establecida", "Pérdida de conexión con el servidor", "Opciones de la conexión", "Conexión curso...", "Conectarse con la autenticación única (SSO)", "Esta funcionalidad sólo está disponible si el firewall BRIVAVIK es en versión 5 y superior.\nNo podrá realizar una conexión con un firewall BRIVAVIK en versión 3 o 4.", "País", "Validar", "Actualmente está conectado. ¿Desea cancelar su autenticación?", "Diario de depuración", "Activar el diario de depuración", "Borrar", "Borrar", "¿Está seguro de que desea eliminar esta conexión?", "Descripción", "Las contraseñas no coinciden.", "Desconexión", "Desconectándose...", "Editar", "Modificar la conexión", "Elemento(s)", "El archivo importado no contiene ninguna entrada.", "Déjelo vacío para no encriptar el archivo .book", "Ingrese su contraseña", "Protección con contraseña", "Plara acceder a sus conexiones guardadas, ingrese su contraseña.", "Error", "Diarios de conexión", "Exportar", "No se han podido exportar las conexiones guardadas", "Se ha negado el permiso para escribir en el directorio de destino", "Exportación", "(2) No se puede conectar al servidor", "Firewall de respaldo", "Puerto de respaldo", "Favoritos", "Archivo importado", "No se ha encontrado el archivo", "Busque una conexión guardada", "Servidor", "Ingrese una dirección IPv4 o un FQDN.", "Puerto", "Ingrese un número de puerto válido.", "Opción de configuración no reconocida o prohibida", "Se eliminará la contraseña guardada.", "La contraseña ingresada reemplazará la contraseña actualmente guardada.", "No hay ninguna contraseña guardada.", "Ah guardado una contraseña.", "Guardar la contraseña", "Desde", "No se puede acceder al servidor", "General", "Error al comprobar la compatibilidad de la estación de trabajo", "Importar", "No se ha podido importar la libreta de direcciones.", "No tiene permiso para leer este archivo", "Modo OpenVPN", "Configuración incorrecta", "Emisor", "La conexión VPN SSL vencerá el", "La última conexión", "Licencia GPL", "Población/Localidad", "VPN SSL/Diario de conexión", "Diario de eventos", "Diarios de conexión", "Conexión directa", "VPN SSL/Conexión directa", "Conexión directa", "Modificar", "Modificar", "Modificar la contraseña", "No se ha encontrado ninguna conexión", "Ya no está autenticado", "No está conectado", "Huellas digitales", "Contraseña actual", "Abrir", "OpenVPN", "(3) Tiempo de espera excedido antes de completar la conexión segura", "(4) Su conexión segura parece estar detenida siendo activa. Reinicie su ordenador para solucionar el problema.", "(1) Se produjo un error al iniciar OpenVPN.", "O", "Organización", "Unidad organizacional (OU)", "OTP", "Se actualizó la configuración de VPN. Ingrese un nuevo código OTP para conectarse.", "Código OTP", "Ingrese un código OTP.", "El tamaño del archivo importado no debe exceder 28 MB.", "Seleccione el archivo OVPN para importar.", "Confirmar la contraseña", "Contraseña", "Contraseña", "Contraseña", "Contraseña", "La contraseña ingresada es incorrecta", "Modificar la contraseña", "Contraseña", "Contraseña", "Contraseña", "Contraseña", "Ingrese una contraseña", "Riesgo probable de seguridad", "El certificado enviado por el servidor no permite confirmar que la conexión es segura.\nSi se conecta, será añadido a los certificados de confianza.", "Proteger", "Proteger los accesos guardados", "Activar protección con contraseña", "Conexión rápida", "Desactivar la protección", "Exportar los accesos guardados", "Buscar un evento de conexión", "Ver más", "Importar un archivo de libreta de direcciones", "Examinar", "Seleccione un archivo OpenVPN", "Velrabex SSL VPN es inaccesible", "Mostrar el certificado", "desde el", "El nombre de usuario o contraseña no está autorizado", "Modo Velrabex", "Ordenar por", "VPN SSL", "Autenticación única (SSO)", "Estado o provincia/región (ST)", "Asunto", "Se ha conectado con éxito al servidor", "Hasta", "hasta el", "Aviso de seguridad", "Se produjo un error durante la actualización.", "Utilizar OTP", "Nombre de usuario", "Ingrese un nombre de usuario.", "Verificar", "Validez", "Verifique sus credenciales", "Conexión pendiente al servidor", "Pendiente de autenticación"
    };

    /// <summary>
    /// French texts, chosen for the culture named "fr" and reached from "fr-BE", "fr-CA" and the
    /// other regional French cultures through their parent. Slots 14 to 16 keep a {0} placeholder,
    /// as they do in the other full tables. Any text placed in those slots needs one too, or a
    /// later format call will not insert its value.
    /// </summary>
    private static string[] _resourceTable_fr = new[] { /* 0 */
        "Annulation de la connexion", "À propos", "Faire confiance et se connecter", "Connexions enregistrées", "VPN SSL / Connexions enregistrées", "Connexions enregistrées", "Nom", "Ce nom existe déjà. Saisissez un autre nom.", "Définissez le nom de la connexion.", "Utiliser un code OTP", "Ajouter", "Erreur lors de l'ajout de la connexion", "Ajouter une nouvelle connexion", "Connexions enregistrées (*.book)", "Le fichier contient plusieurs connexions avec un nom identique : {0}.", "Le fichier contient des entrées invalides : {0}.", "Le fichier contient plusieurs entrées en connexion automatique : {0}.", "Ajouter une connexion", "Avancé...", "Paramètres avancés", "VPN SSL / Paramètres avancés", "Vous êtes authentifié", "Authentification ", "Erreur d'authentification", "L'authentification a échoué", "Connexion automatique", "Se connecter automatiquement", "Une connexion automatique est déjà activée. Voulez-vous la remplacer ?", "Une connexion automatique est déjà activée.", "Activez ce paramètre pour vous connecter automatiquement au démarrage de l’application.", "Retour", "Le mot de passe saisi est incorrect.", "Annuler", "Annuler", "Annuler la connexion", "Détails du certificat", "Le certificat présenté par le serveur ne permet pas de confirmer que la connexion est sûre.", "Si vous vous connectez, le certificat sera désormais accepté pour ce serveur.", "Remplacer", "Glissez-déposez le fichier OVPN", "Délai dépassé pour la demande de connexion", "Erreur inconnue", "Fermer", "Nom commun (CN)", "Se connecter", "Connecté à", "Connecté à", "Connexion en cours", "Ajout des routes", "Attribution de l'adresse IP", "Authentification en cours", "Échec d'authentification", "Connecté", "Connexion en cours", "Fermeture en cours", "Récupération de la configuration VPN", "En attente du service local", "Reconnexion en cours", "Résolution de l'adresse du serveur", "Connexion au serveur", "En attente", "Connexion à", "Connexion fermée", "Erreur lors de la déconnexion du serveur.", "Erreur lors de la connexion au serveur.", "Connexion établie", "Connexion au serveur perdue", "Options de connexion", "Connexion en cours", "Se connecter avec l’authentification unique", "Cette fonctionnalité est disponible uniquement si le firewall BRIVAVIK est en version 5. Vous ne pourrez pas établir de connexion avec un firewall BRIVAVIK en version 3 ou 4.", "Pays (C)", "Valider", "Vous êtes actuellement authentifié. Voulez-vous annuler votre authentification ?", "Journaux de débogage", "Activer les journaux de débogage", "Supprimer", "Supprimer", "Voulez-vous vraiment supprimer cette connexion ?", "Description", "Les mots de passe ne correspondent pas.", "Se déconnecter", "Déconnexion en cours", "Modifier", "Modifier la connexion", "élément(s)", "Le fichier importé ne contient aucune entrée.", "Laissez vide pour ne pas protéger le fichier .book", "Entrer votre mot de passe", "Protection par mot de passe", "Entrez votre mot de passe pour accéder aux connexions enregistrées.", "Erreur", "Journaux de connexion", "Exporter", "L'export des connexions enregistrées a échoué.", "L'export a échoué car vous ne disposez pas des droits d'écriture sur le répertoire sélectionné.", "Exporter", "Impossible de se connecter au serveur", "Serveur de secours", "Port du serveur de secours", "Connexions favorites", "Fichier importé", "Fichier introuvable", "Rechercher une connexion enregistrée", "Serveur", "Saisissez une adresse IPv4 ou un FQDN.", "Port", "Saisissez un numéro de port valide.", "Option de configuration interdite ou inconnue", "Le mot de passe enregistré sera supprimé.", "Le mot de passe saisi remplacera celui actuellement enregistré.", "Aucun mot de passe enregistré.", "Un mot de passe est actuellement enregistré.", "Enregistrer le mot de passe", "Depuis", "Serveur injoignable", "Général", "La vérification de la conformité du poste client a échoué.", "Importer", "L'import des connexions enregistrées a échoué.", "L'import a échoué car vous ne disposez pas des droits de lecture sur le fichier sélectionné.", "Mode OpenVPN", "La configuration est invalide", "Émetteur", "La connexion VPN SSL expirera à", "Dernière connexion", "Licence GPL", "Localité", "VPN SSL / Journaux de connexion", "Journaux d'événements", "Journaux de connexion", "Connexion directe", "VPN SSL / Connexion directe", "Connexion directe", "Modifier", "Modifier", "Modifier le mot de passe", "Aucune connexion trouvée", "Vous n'êtes plus authentifié", "Déconnecté", "Empreintes numériques", "Mot de passe actuel", "Ouvrir", "OpenVPN", "L’établissement de la connexion sécurisée a pris trop de temps.", "Votre connexion sécurisée apparaît comme arrêtée alors qu'elle est toujours active. Veuillez redémarrer votre ordinateur pour corriger le problème.", "Erreur lors du démarrage d’OpenVPN.", "OU", "Organisation (O)", "Unité d’organisation (OU)", "Code OTP", "La configuration VPN a été mise à jour. Saisissez un nouveau code OTP pour vous connecter.", "Code OTP", "Saisissez un code OTP.", "La taille du fichier importé doit être inférieure à 28 Mo.", "Sélectionnez le fichier OVPN à importer.", "Confirmer le mot de passe", "Mot de passe", "Mot de passe", "Mot de passe", "Mot de passe", "Le mot de passe saisi est incorrect.", "Modifier le mot de passe", "Mot de passe", "Mot de passe", "Mot de passe", "Mot de passe", "Saisissez un mot de passe", "Risque probable de sécurité", "Le certificat présenté par le serveur ne permet pas de confirmer que la connexion est sûre. Si vous vous connectez, il sera ajouté à une liste de confiance.", "Protéger", "Protéger les connexions enregistrées", "Activer la protection par mot de passe", "Connexion rapide", "Désactiver la protection", "Exporter les connexions enregistrées", "Rechercher un événement de connexion", "Voir plus", "Importer un fichier de connexions enregistrées", "Parcourir", "Sélectionner un fichier OpenVPN", "Le service local Velrabex SSL-VPN est injoignable.", "Afficher le certificat", "depuis le", "Le nom d’utilisateur ou le mot de passe est invalide", "Mode Velrabex", "Trier par", "VPN SSL", "Authentification unique", "État ou province (ST)", "Sujet", "Connexion au serveur réussie", "Jusque", "jusqu'au", "Avertissement de sécurité", "Erreur lors de la mise à jour de la connexion", "Utiliser un code OTP", "Nom d'utilisateur", "Saisissez un nom d'utilisateur.", "Valider", "Validité", "Veuillez vérifier vos identifiants", "Connexion au serveur en attente", "En attente de l'authentification de l’utilisateur"
    };

    /// <summary>
    /// Texts for the invariant culture (Name ""), which is always the last step of the chain
    /// GetCultureChain builds. The default chain puts "en" before it. So this table supplies a
    /// string only when the chain starts at the invariant culture, when a custom chain skips "en",
    /// or when the "en" table has a null at that slot. Its wording differs from the en table for
    /// many keys. For example, slot 5 is "ACCESS MANAGEMENT" here but "Saved connections" in en.
    /// </summary>
    private static string[] _resourceTable_invariant = new[] { /* 0 */
        "Aborting connection", "About", "Accept certificate and connect", "Access management", "SSL VPN / Access management", "ACCESS MANAGEMENT", "Access name", "Name already exists. Enter another name", "Enter an access name", "Activate", "Add access", "An error occurred while adding the entry", "Add a new access", "Address book", "Duplicate names: {0}.", "Invalid entries: {0}.", "Multiple automount entries: {0}.", "Add a VPN connection", "Advanced...", "Advanced settings", "SSL VPN / Advanced settings", "You are authenticated", "Authentication", "Authentication failed", "Authentication failed", "Auto", "Automatic connection", "Do you really want to change your auto mount access ?", "You already have an auto mount access", "Automatic connexion allows\nyou to automatically connect to\nan access when you start the application", "Back", "Old password is incorrect", "Cancel", "Cancel", "Cancel (Recommended)", "Certificate details", "The certificate presented by the server does not permit to establish a secure connection", "If you connect anyway, the server will be temporarily added to the trusted websites.", "Change access", "Choose an Open Vpn file\nor drag it here", "Connection request took too much time", "Unknown error", "Close", "Common name", "Connect", "Connected to", "Connected to", "Connecting...", "Adding routes", "Assigning IP address", "Authenticating", "Authentication failed", "Connected", "Connecting", "Exiting", "Getting configuration", "Waiting for local service", "Reconnecting", "Resolving server address", "Connecting to the server", "Waiting", "Connecting to", "Connection closed", "Error during closing connection", "Error during establishing connection", "Connection established", "Connection lost", "Connection mode", "Access connection", "Connect with web portal", "This feature is only available for BRIVAVIK v5. Tunnel will not mount with BRIVAVIK v3 or v4.", "Country", "De-authenticate", "Do you really want to de-authenticate?", "Debug mode", "Enable / disable debug logs", "Delete", "Delete access", "Do you really want to delete this access ?", "Description", "Passwords are different", "Disconnect", "Disconnecting...", "Edit", "Edit my access", "elements", "The imported address book contains no entry.", "Empty if no password", "Enter your password", "Enter your password", "Enter your password to open the access\nmanagement", "Error code", "Event log", "Export", "Address book export failed.", "Access to target directory is denied", "Export", "Connection impossible on access", "Fallback address", "Fallback port", "Favorites", "File name", "File not found", "Find an access", "Firewall address", "Enter an IP address or FQDN", "Firewall port", "Enter a valid port number", "Configuration option forbidden or unknown", "The password already saved will be deleted", "The password entered will replace the current password.", "No password saved", "A password has already been saved", "Save password", "From", "Gateway unreachable", "General", "Client workstation verification failed", "Import", "Address book import failed.", "Access to this file is denied", "Import Open Vpn", "Invalid configuration", "Issuer name", "The connection SSL VPN will expire at", "Last connection", "Under GPL license ", "Locality", "SSL VPN / Event log", "Log management", "Event log", "Manual mode", "SSL VPN / Manual mode", "MANUAL MODE", "Modify", "Modify access", "Modify password", "No VPN connection found", "You are not authenticated", "You are not connected", "Numeric fingerprint", "Old password", "Open", "Open VPN", "Mounting the tunnel took too long", "No more available network tap adapter to mount to tunnel", "A problem occurred while starting openvpn", "OR", "Organization", "Organizational unit", "OTP", "The OTP has been used to download the configuration from the server.\nPlease provide a new one to connect to the VPN", "OTP code", "Enter an OTP code", "Imported file is too large.", "An valid Open Vpn file is required", "Confirm password", "Password", "Password", "Password", "Password", "The password is incorrect !", "Password modification", "Password", "Password", "Password", "Password", "Enter a password", "Potential security risk", "The certificate does not confirm that the connection is secure.\nIf you log in, it will be added to trusted sites.", "Protect", "Protect my access", "Protect my access with a password", "Quick connection", "Remove password", "Save address book file", "Search an event", "See more", "Select an address book file", "Select a file", "Select an Open Vpn file", "SslVpn Service is unreachable", "Show certificate", "Since", "The BRIVAVIK replied that username or password is not valid", "BRIVAVIK mode", "Sort by", "SSL VPN", "Web portal", "State", "Subject name", "Successful connection to access", "To", "To", "Untrusted certificate", "An error occurred while updating the entry", "Use multi-factor authentication", "Username", "Enter a username", "Validation", "Validity", "Please verify your credentials", "Waiting connection", "Waiting for authentication"
    };

    /// <summary>
    /// Partial German table. Most slots are null, and GetTranslation skips a null slot and moves on
    /// to the next culture in the chain, which by default is "en". Worked example for culture
    /// "de-DE": the chain is de-DE, de, en, invariant. "de-DE" has no table. Slot 0 is null here,
    /// so AbortingConnection comes from en as "Canceling connection", while slot 1 gives About =
    /// "Info" from this table. The table still needs an entry, null or text, at every index in use,
    /// because reading past its end throws instead of falling through.
    /// </summary>
    private static string[] _resourceTable_de = new[] { /* 0 */
        null, "Info", null, "Verwaltung von Zugängen", null, null, null, null, null, null, "Zugang hinzufügen", null, "Einen neuen Zugang hinzufügen", null, null, null, null, null, null, "Erweiterte Einstellungen", "SSL-VPN / Erweiterte Einstellungen", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "Anmelden", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "Logs", null, null, null, null, null, null, null, null, null, null, null, "Firewall-Adresse", "IPv4-Adresse oder einen FQDN ein eingeben.", "Firewall-Port", "Geben Sie eine gültige Portnummer ein.", null, null, null, null, null, null, null, null, null, null, null, null, null, ".OVPN-Datei importieren", null, null, null, null, "GPL Version", null, null, null, null, "Manuelle Verbindung", "SSL-VPN / Manuelle Verbindung", "Manuelle Verbindung", null, null, null, null, null, "Offline", null, null, null, null, null, null, null, null, null, null, null, null, "OTP-Code", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "Schnelle Verbindung", null, null, null, null, null, null, null, null, null, null, null, "BRIVAVIK-Modus", null, null, null, null, null, null, null, null, null, null, "Multifaktor-Authentifizierung verwenden", "Benutzername", "Geben Sie einen Benutzernamen ein.", null, null, null, null, null
    };

    /// <summary>
    /// English texts. Every non-invariant starting culture reaches this table: GetCultureChain
    /// routes any neutral culture other than English to the "en" culture before the invariant one.
    /// With every slot filled, as here, this is the table that answers for cultures with no table
    /// of their own (for example "it-IT": it-IT and it have none, so en answers) and for the null
    /// slots of the de table.
    /// </summary>
    private static string[] _resourceTable_en = new[] { /* 0 */
        "Canceling connection", "About", "Trust this certificate and connect", "Saved connections", "SSL VPN/Saved connections", "Saved connections", "Name", "Name already exists. Please enter another name.", "Enter a name for the connection.", "Use an OTP", "Add", "Error while adding the connection", "Add a new connection", "Saved connections (*.book)", "The file contains multiple connections with the same name: {0}.", "The file contains invalid entries: {0}.", "The file contains multiple entries with an automatic connection: {0}.", "Adding a connection", "Advanced", "Advanced settings", "SSL VPN/Advanced settings", "Authenticated", "Authentication", "Authentication error", "Authentication failed", "Auto login", "Connect automatically", "An automatic connection is already in use. Replace it anyway?", "An automatic connection is already in use.", "Enable this setting to connect automatically when the application starts.", "Back", "Wrong password entered.", "Cancel", "Cancel", "Cancel connection", "Certificate details", "The certificate that was presented by the server cannot guarantee that the connection is secure.", "By confirming the connection, the certificate will be accepted for this server in the future.", "Replace", "Drag and drop the OVPN file", "Connection request timeout", "Unknown error", "Close", "Common name (CN)", "Connect", "Connected to", "Connected to", "Connecting...", "Adding routes", "Assigning IP address", "Authentication in progress", "Authentication failed", "Connected", "Connecting", "Closing", "Retrieving VPN configuration", "Waiting for the local service", "Reconnecting", "Resolving server address", "Connecting to the server", "Waiting", "Connecting to", "Connection shut down", "Error while disconnecting from the server.", "Error while connecting to the server.", "Connected", "Connection to the server lost", "Connection options", "Connecting...", "Connect with single sign-on", "This feature is only available if the BRIVAVIK firewall is in version 5. You will not be able to set up a connection with an BRIVAVIK firewall in version 3 or 4.", "Country (C)", "Validate", "You are currently authenticated. Cancel authentication?", "Debug logs", "Enable debug logs", "Delete", "Delete", "Delete this connection?", "Description", "Passwords do not match.", "Disconnect", "Disconnecting...", "Edit", "Edit connection", "item(s)", "The imported file does not contain any entries.", "Leave empty if the .book file does not need to be protected", "Enter your password", "Password protection", "Enter your password to access saved connections.", "Error", "Connection logs", "Export", "Exporting saved connections failed.", "Export failed as you do not hold write privileges on the selected folder.", "Export", "Could not connect to the server", "Backup server", "Backup server port", "Favorites", "Imported file", "File not found", "Search for a saved connection", "Server", "Enter an IPv4 address or FQDN.", "Port", "Enter a valid port number.", "Prohibited or unknown configuration option", "The saved password will be deleted.", "The entered password will replace the one that is currently saved.", "No password saved.", "A password has already been saved.", "Save password", "Since", "Server unreachable", "General", "Client workstation compliance verification failed.", "Import", "Import of saved connections failed.", "Import failed as you do not hold read privileges on the selected file.", "OpenVPN mode", "Invalid configuration", "Issuer", "The SSL VPN connection will expire at", "Last connection", "GPL license", "Locality", "SSL VPN/Connection logs", "Event logs", "Connection logs", "Direct connection", "SSL VPN/Direct connection", "Direct connection", "Edit", "Edit", "Change password", "No connection found", "You are no longer authenticated", "Disconnected", "Hashes", "Current password", "Open", "OpenVPN", "The VPN tunnel took too long to set up.", "Your connection appears to be down when it is still active. Please restart your computer to fix the issue.", "Error while starting OpenVPN.", "OR", "Organization (O)", "Organizational Unit (OU)", "OTP", "The VPN configuration has been updated. Enter a new OTP to connect.", "OTP", "Enter an OTP.", "The size of the imported file must be less than 28 MB.", "Select the OVPN file to import.", "Confirm password", "Password", "Password", "Password", "Password", "Wrong password entered.", "Change password", "Password", "Password", "Password", "Password", "Enter a password", "Probable security risk", "The certificate that was presented by the server cannot guarantee that the connection is secure. By confirming the connection, it will be added to the list of trusted certificates.", "Protect", "Protect saved connections", "Enable password protection", "Quick connection", "Disable protection", "Export saved connections", "Search for a connection event", "See more", "Import file of saved connections", "Browse", "Select an OpenVPN file", "Unable to reach the local Velrabex SSL VPN service.", "Show certificate", "since", "The user name or password is invalid", "Velrabex mode", "Sort by", "SSL VPN", "Single sign-on", "State or province (ST)", "Subject", "Successfully connected to the server", "Until", "until", "Security warning", "Error while updating the connection", "Use an OTP", "Username", "Enter a user name.", "Confirm", "Validity", "Check your login and password", "Connection to the server pending", "Pending user authentication"
    };

    /// <summary>
    /// Maps each key to its slot in the tables. The values run from 0 to 203 in declaration order
    /// with no gaps, and slot n in every table must hold the text for the property that returns n
    /// here. Adding a key therefore means adding a property with the next number, adding an entry
    /// at that same position in all five tables (null is allowed in a table that has a later
    /// fallback), and adding a constructor assignment and a public property.
    /// </summary>
    private static class Strings
    {
        // Indices of each translation in the table.
        public static int AbortingConnection => 0;
        /// <summary>
        /// Backs the public property About. The constructor pairs this index with the key text
        /// "About", so the index name and the key name need not match.
        /// </summary>
        public static int AboutTitle => 1;
        public static int AcceptCertificate => 2;
        public static int AccessManagement => 3;
        public static int AccessManagementBreadcrumb => 4;
        public static int AccessManagementTitle => 5;
        public static int AccessName => 6;
        public static int AccessNameAlreadyExists => 7;
        public static int AccessNameValidation => 8;
        public static int Activate => 9;
        public static int AddAccess => 10;
        public static int AddEntryError => 11;
        public static int AddNewAccess => 12;
        public static int AddressBook => 13;
        /// <summary>
        /// Slots 14 to 16 hold format strings with a {0} placeholder in the es, fr, invariant and
        /// en tables (for example en "The file contains invalid entries: {0}."). The stored
        /// property still holds the raw template, and the value is inserted only when the text is
        /// formatted.
        /// </summary>
        public static int AddressBook_ImportFailed_DuplicateNames => 14;
        public static int AddressBook_ImportFailed_InvalidEntries => 15;
        /// <summary>
        /// The name's spelling is used consistently by the Strings entry, the constructor's key
        /// text and the public property, so a rename must change all three together.
        /// </summary>
        public static int AddressBook_ImportFailed_MutlipleAutomountEntries => 16;
        public static int AddVPNConnection => 17;
        public static int AdvancedDotted => 18;
        public static int AdvancedSettings => 19;
        public static int AdvancedSettingsBreadcrumb => 20;
        public static int Authenticated => 21;
        public static int Authentication => 22;
        public static int AuthenticationError => 23;
        public static int AuthenticationFailed => 24;
        public static int Auto => 25;
        public static int AutomaticConnection => 26;
        public static int AutoMountErrorDescription => 27;
        public static int AutoMountErrorTitle => 28;
        public static int AutoMountToolTip => 29;
        public static int Back => 30;
        public static int BadOldPassword => 31;
        public static int Cancel => 32;
        /// <summary>
        /// CancelAskPassword and Cancel hold the same text in every full table ("Cancel",
        /// "Annuler", "Cancelar"). Keeping separate slots lets one be reworded without changing the
        /// other.
        /// </summary>
        public static int CancelAskPassword => 33;
        public static int CancelRecommended => 34;
        public static int CertificateDetails => 35;
        public static int CertificateValidationError => 36;
        public static int CertificateValidationIgnoreApproval => 37;
        public static int ChangeAccess => 38;
        public static int ChoseAFile => 39;
        public static int ClientErrorHttpClientRequestTimeout => 40;
        public static int ClientErrorUnknownError => 41;
        public static int Close => 42;
        public static int CommonName => 43;
        public static int Connect => 44;
        public static int Connected => 45;
        public static int ConnectedTo => 46;
        public static int Connecting => 47;
        public static int ConnectingStatusAddRoutes => 48;
        public static int ConnectingStatusAssignIp => 49;
        public static int ConnectingStatusAuth => 50;
        public static int ConnectingStatusAuthFailed => 51;
        public static int ConnectingStatusConnected => 52;
        public static int ConnectingStatusConnecting => 53;
        public static int ConnectingStatusExiting => 54;
        public static int ConnectingStatusGetConfig => 55;
        /// <summary>
        /// Slots 88 and 89 coincide in invariant ("Enter your password" twice) but differ in en
        /// ("Enter your password" against "Password protection"). Which wording a user sees
        /// therefore depends on whether the chain stops at en or at the invariant table.
        /// </summary>
        public static int ConnectingStatusNone => 56;
        public static int ConnectingStatusReconnecting => 57;
        public static int ConnectingStatusResolve => 58;
        public static int ConnectingStatusTcpConnect => 59;
        public static int ConnectingStatusWait => 60;
        public static int ConnectingTo => 61;
        public static int ConnectionClosed => 62;
        public static int ConnectionClosedError => 63;
        public static int ConnectionError => 64;
        public static int ConnectionEstablished => 65;
        public static int ConnectionLost => 66;
        public static int ConnectionMode => 67;
        public static int ConnectionOnAccess => 68;
        public static int ConnectWithSso => 69;
        public static int ConnectWithSso_Tooltip => 70;
        public static int Country => 71;
        public static int DeAuthenticateAccess => 72;
        public static int DeAuthenticateAccessConfirmation => 73;
        public static int DebugMode => 74;
        public static int DebugModeDescription => 75;
        public static int Delete => 76;
        public static int DeleteAccess => 77;
        public static int DeleteAccessConfirmation => 78;
        public static int Description => 79;
        public static int DifferentPasswords => 80;
        public static int Disconnect => 81;
        public static int Disconnecting => 82;
        public static int Edit => 83;
        public static int EditAccess => 84;
        public static int Element => 85;
        public static int EmptyAddressBook => 86;
        public static int EmptyIfNoPassword => 87;
        public static int EnterPassword => 88;
        public static int EnterPasswordForImportExport => 89;
        public static int EnterPasswordToAccess => 90;
        public static int ErrorCode => 91;
        public static int EventLog => 92;
        public static int ExportButton => 93;
        public static int ExportFailed => 94;
        public static int ExportFailedAccessDenied => 95;
        public static int ExportMenuButton => 96;
        public static int FailedConnection => 97;
        public static int FallbackAddress => 98;
        public static int FallbackPort => 99;
        public static int Favorites => 100;
        public static int FileName => 101;
        public static int FileNotFound => 102;
        public static int FindAccess => 103;
        public static int FirewallAddress => 104;
        public static int FirewallAddressValidation => 105;
        public static int FirewallPort => 106;
        public static int FirewallPortValidation => 107;
        public static int ForbiddenOption => 108;
        public static int FormEntry_PasswordHandling_Info_PasswordErased => 109;
        public static int FormEntry_PasswordHandling_Info_PasswordReplaced => 110;
        public static int FormEntry_PasswordHandling_Label_NoSavedPassword => 111;
        public static int FormEntry_PasswordHandling_Label_SavedPassword => 112;
        public static int FormEntry_PasswordHandling_Option_SavePassword => 113;
        public static int From => 114;
        public static int GatewayUnreachable => 115;
        public static int General => 116;
        public static int HostcheckVerificationFailed => 117;
        public static int Import => 118;
        public static int ImportFailed => 119;
        public static int ImportFailedAccessDenied => 120;
        public static int ImportOvpn => 121;
        public static int InvalidConfiguration => 122;
        public static int IssuerName => 123;
        /// <summary>
        /// Slots 157 to 160 and 163 to 166 all read "Password" (or its translation) in the full
        /// tables. Each is still a distinct key, so a maintainer can change the wording for one
        /// screen without affecting the others.
        /// </summary>
        public static int KeysAboutToExpire => 124;
        public static int LastConnection => 125;
        public static int License => 126;
        public static int Locality => 127;
        public static int LogBreadcrumb => 128;
        public static int LogManagement => 129;
        public static int LogTitle => 130;
        public static int ManualMode => 131;
        public static int ManualModeBreadcrumb => 132;
        public static int ManualModeTitle => 133;
        public static int Modify => 134;
        public static int ModifyAccess => 135;
        public static int ModifyPassword => 136;
        public static int NoConnectionFound => 137;
        public static int NotAuthenticated => 138;
        public static int NotConnected => 139;
        public static int NumericFingerprint => 140;
        public static int OldPassword => 141;
        public static int Open => 142;
        public static int OpenVPN => 143;
        public static int OpenVpnConnectionTimeout => 144;
        public static int OpenVpnNoMoreAvailableNetworkTapAdapter => 145;
        public static int OpenVpnStartFailed => 146;
        public static int OR => 147;
        public static int Organization => 148;
        public static int OrganizationalUnit => 149;
        public static int Otp => 150;
        public static int OtpAlreadyUsed => 151;
        public static int OtpCode => 152;
        public static int OtpCodeValidation => 153;
        public static int OvpnFileSizeValidation => 154;
        public static int OvpnFileValidation => 155;
        public static int PasswordConfirmation => 156;
        public static int PasswordConnectionModal => 157;
        public static int PasswordDecryptAddressBook => 158;
        public static int PasswordEncryptAddressBook => 159;
        public static int PasswordImportExportAddressBook => 160;
        public static int PasswordIncorrect => 161;
        public static int PasswordModification => 162;
        public static int PasswordOvpn => 163;
        public static int PasswordBrivavik => 164;
        public static int PasswordBrivavikDetail => 165;
        public static int PasswordBrivavikManualMode => 166;
        public static int PasswordValidation => 167;
        public static int PotentialSecurityRisk => 168;
        public static int PotentialSecurityRiskDescription => 169;
        public static int Protect => 170;
        public static int ProtectAccess => 171;
        public static int ProtectAccessWithPassword => 172;
        public static int QuickConnection => 173;
        public static int RemovePassword => 174;
        public static int SaveAddressBook => 175;
        public static int SearchLog => 176;
        public static int SeeMore => 177;
        public static int SelectAddressBook => 178;
        public static int SelectAFile => 179;
        public static int SelectOpenVpnFile => 180;
        public static int ServiceUnreachable => 181;
        public static int ShowCertificate => 182;
        public static int Since_Date => 183;
        public static int BrivavikCannotDownloadConfigurationBadParameters => 184;
        public static int BrivavikMode => 185;
        public static int SortBy => 186;
        public static int SslVpn => 187;
        public static int SSO => 188;
        public static int State => 189;
        public static int SubjectName => 190;
        public static int SuccessfulConnection => 191;
        public static int To => 192;
        public static int To_Date => 193;
        public static int UntrustedCertificate => 194;
        public static int UpdateEntryError => 195;
        public static int UseMultifactorAuthentication => 196;
        public static int Username => 197;
        public static int UsernameValidation => 198;
        public static int Validation => 199;
        public static int Validity => 200;
        public static int VerifyCredentials => 201;
        public static int WaitingConnection => 202;
        /// <summary>
        /// This is the highest index. A new key takes 204, and each table must then have an entry
        /// at position 204. A table that stops at 203 makes table[204] throw
        /// IndexOutOfRangeException inside GetTranslation rather than falling through to the next
        /// culture.
        /// </summary>
        public static int WaitingForAuthentication => 203;
    }

    /// <summary>
    /// Uses the built-in chain rules of GetCultureChain. The method group converts to the Func
    /// parameter of the other constructor, and all the work happens there.
    /// </summary>
    public Translations(CultureInfo culture) : this(culture, GetCultureChain)
    {
    }

    /// <summary>
    /// Resolves every property in one pass. getCultureChain is called once and must return the
    /// cultures to try, most specific first. Only cultures named es, fr, de, en or "" contribute
    /// text. If the returned chain lacks all of them for some key, the constructor throws from
    /// GetTranslation. A null delegate or a null returned list fails on first use.
    /// </summary>
    public Translations(CultureInfo culture, Func<CultureInfo, IList<CultureInfo>> getCultureChain)
    {
        // The chain is computed once and shared by every lookup below, so every property of one
        // instance comes from the same ordered list of tables.
        IList<CultureInfo> cultureChain = getCultureChain(culture);

        // Each assignment passes the key text, the slot from Strings and the shared chain. The key
        // text is used only in GetTranslation's exception message, so a typo there changes nothing
        // but that message. A wrong index, however, silently gives this property another key's
        // text. Assignments are independent of each other, so their order does not matter.
        AbortingConnection = GetTranslation("AbortingConnection", Strings.AbortingConnection, cultureChain);
        // For "fr-CA" the chain is fr-CA, fr, en and the invariant culture. fr-CA has no table, so
        // About becomes "À propos" from the fr table's slot 1.
        About = GetTranslation("About", Strings.AboutTitle, cultureChain);
        AcceptCertificate = GetTranslation("AcceptCertificate", Strings.AcceptCertificate, cultureChain);
        // German example: slot 3 is filled in the de table, so AccessManagement becomes
        // "Verwaltung von Zugängen" for "de" or "de-AT" without falling back.
        AccessManagement = GetTranslation("AccessManagement", Strings.AccessManagement, cultureChain);
        AccessManagementBreadcrumb = GetTranslation("AccessManagementBreadcrumb", Strings.AccessManagementBreadcrumb, cultureChain);
        // Falls to en for German ("Saved connections"). The invariant table's "ACCESS MANAGEMENT"
        // appears only when the chain reaches "" before any filled slot.
        AccessManagementTitle = GetTranslation("AccessManagementTitle", Strings.AccessManagementTitle, cultureChain);
        AccessName = GetTranslation("AccessName", Strings.AccessName, cultureChain);
        AccessNameAlreadyExists = GetTranslation("AccessNameAlreadyExists", Strings.AccessNameAlreadyExists, cultureChain);
        AccessNameValidation = GetTranslation("AccessNameValidation", Strings.AccessNameValidation, cultureChain);
        Activate = GetTranslation("Activate", Strings.Activate, cultureChain);
        // Slot 10 is one of the German entries: "Zugang hinzufügen". For Spanish it resolves to
        // "Agregar".
        AddAccess = GetTranslation("AddAccess", Strings.AddAccess, cultureChain);
        AddEntryError = GetTranslation("AddEntryError", Strings.AddEntryError, cultureChain);
        // Slot 12 is filled in de ("Einen neuen Zugang hinzufügen"), while its neighbours 11 and
        // 13 are null. A German chain therefore mixes German and English texts within the same
        // screen region.
        AddNewAccess = GetTranslation("AddNewAccess", Strings.AddNewAccess, cultureChain);
        AddressBook = GetTranslation("AddressBook", Strings.AddressBook, cultureChain);
        // The stored value is still a template containing {0}. For "es" it is "({0}) Nombre(s)
        // duplicado(s)" and for "en" it is "The file contains multiple connections with the same
        // name: {0}.".
        AddressBook_ImportFailed_DuplicateNames = GetTranslation("AddressBook_ImportFailed_DuplicateNames", Strings.AddressBook_ImportFailed_DuplicateNames, cultureChain);
        AddressBook_ImportFailed_InvalidEntries = GetTranslation("AddressBook_ImportFailed_InvalidEntries", Strings.AddressBook_ImportFailed_InvalidEntries, cultureChain);
        AddressBook_ImportFailed_MutlipleAutomountEntries = GetTranslation("AddressBook_ImportFailed_MutlipleAutomountEntries", Strings.AddressBook_ImportFailed_MutlipleAutomountEntries, cultureChain);
        AddVPNConnection = GetTranslation("AddVPNConnection", Strings.AddVPNConnection, cultureChain);
        AdvancedDotted = GetTranslation("AdvancedDotted", Strings.AdvancedDotted, cultureChain);
        // Both AdvancedSettings (slot 19) and AdvancedSettingsBreadcrumb (slot 20) are filled in
        // de. So a German user sees "Erweiterte Einstellungen" and "SSL-VPN / Erweiterte
        // Einstellungen", while the adjacent AdvancedDotted (slot 18) falls back to en "Advanced".
        AdvancedSettings = GetTranslation("AdvancedSettings", Strings.AdvancedSettings, cultureChain);
        AdvancedSettingsBreadcrumb = GetTranslation("AdvancedSettingsBreadcrumb", Strings.AdvancedSettingsBreadcrumb, cultureChain);
        Authenticated = GetTranslation("Authenticated", Strings.Authenticated, cultureChain);
        Authentication = GetTranslation("Authentication", Strings.Authentication, cultureChain);
        AuthenticationError = GetTranslation("AuthenticationError", Strings.AuthenticationError, cultureChain);
        AuthenticationFailed = GetTranslation("AuthenticationFailed", Strings.AuthenticationFailed, cultureChain);
        Auto = GetTranslation("Auto", Strings.Auto, cultureChain);
        AutomaticConnection = GetTranslation("AutomaticConnection", Strings.AutomaticConnection, cultureChain);
        AutoMountErrorDescription = GetTranslation("AutoMountErrorDescription", Strings.AutoMountErrorDescription, cultureChain);
        AutoMountErrorTitle = GetTranslation("AutoMountErrorTitle", Strings.AutoMountErrorTitle, cultureChain);
        // es and invariant texts for slot 29 contain "\n" line breaks, and the en and fr texts are
        // single-line. The same property can therefore span one or three lines depending on
        // culture.
        AutoMountToolTip = GetTranslation("AutoMountToolTip", Strings.AutoMountToolTip, cultureChain);
        Back = GetTranslation("Back", Strings.Back, cultureChain);
        BadOldPassword = GetTranslation("BadOldPassword", Strings.BadOldPassword, cultureChain);
        Cancel = GetTranslation("Cancel", Strings.Cancel, cultureChain);
        // The texts in slots 32 and 33 are identical in every full table, so Cancel and
        // CancelAskPassword end up equal strings for any chain built by GetCultureChain.
        CancelAskPassword = GetTranslation("CancelAskPassword", Strings.CancelAskPassword, cultureChain);
        CancelRecommended = GetTranslation("CancelRecommended", Strings.CancelRecommended, cultureChain);
        CertificateDetails = GetTranslation("CertificateDetails", Strings.CertificateDetails, cultureChain);
        CertificateValidationError = GetTranslation("CertificateValidationError", Strings.CertificateValidationError, cultureChain);
        CertificateValidationIgnoreApproval = GetTranslation("CertificateValidationIgnoreApproval", Strings.CertificateValidationIgnoreApproval, cultureChain);
        ChangeAccess = GetTranslation("ChangeAccess", Strings.ChangeAccess, cultureChain);
        ChoseAFile = GetTranslation("ChoseAFile", Strings.ChoseAFile, cultureChain);
        ClientErrorHttpClientRequestTimeout = GetTranslation("ClientErrorHttpClientRequestTimeout", Strings.ClientErrorHttpClientRequestTimeout, cultureChain);
        ClientErrorUnknownError = GetTranslation("ClientErrorUnknownError", Strings.ClientErrorUnknownError, cultureChain);
        Close = GetTranslation("Close", Strings.Close, cultureChain);
        CommonName = GetTranslation("CommonName", Strings.CommonName, cultureChain);
        // Slot 44 is filled in de as "Anmelden". For "de-CH" the chain de-CH, de gives that text
        // without reaching en.
        Connect = GetTranslation("Connect", Strings.Connect, cultureChain);
        Connected = GetTranslation("Connected", Strings.Connected, cultureChain);
        ConnectedTo = GetTranslation("ConnectedTo", Strings.ConnectedTo, cultureChain);
        Connecting = GetTranslation("Connecting", Strings.Connecting, cultureChain);
        ConnectingStatusAddRoutes = GetTranslation("ConnectingStatusAddRoutes", Strings.ConnectingStatusAddRoutes, cultureChain);
        ConnectingStatusAssignIp = GetTranslation("ConnectingStatusAssignIp", Strings.ConnectingStatusAssignIp, cultureChain);
        ConnectingStatusAuth = GetTranslation("ConnectingStatusAuth", Strings.ConnectingStatusAuth, cultureChain);
        ConnectingStatusAuthFailed = GetTranslation("ConnectingStatusAuthFailed", Strings.ConnectingStatusAuthFailed, cultureChain);
        ConnectingStatusConnected = GetTranslation("ConnectingStatusConnected", Strings.ConnectingStatusConnected, cultureChain);
        ConnectingStatusConnecting = GetTranslation("ConnectingStatusConnecting", Strings.ConnectingStatusConnecting, cultureChain);
        ConnectingStatusExiting = GetTranslation("ConnectingStatusExiting", Strings.ConnectingStatusExiting, cultureChain);
        ConnectingStatusGetConfig = GetTranslation("ConnectingStatusGetConfig", Strings.ConnectingStatusGetConfig, cultureChain);
        // Slot 56 is null in de, so German gets en "Waiting for the local service". Spanish gets
        // "Esperando el servicio local" directly from the es table.
        ConnectingStatusNone = GetTranslation("ConnectingStatusNone", Strings.ConnectingStatusNone, cultureChain);
        ConnectingStatusReconnecting = GetTranslation("ConnectingStatusReconnecting", Strings.ConnectingStatusReconnecting, cultureChain);
        ConnectingStatusResolve = GetTranslation("ConnectingStatusResolve", Strings.ConnectingStatusResolve, cultureChain);
        ConnectingStatusTcpConnect = GetTranslation("ConnectingStatusTcpConnect", Strings.ConnectingStatusTcpConnect, cultureChain);
        ConnectingStatusWait = GetTranslation("ConnectingStatusWait", Strings.ConnectingStatusWait, cultureChain);
        ConnectingTo = GetTranslation("ConnectingTo", Strings.ConnectingTo, cultureChain);
        ConnectionClosed = GetTranslation("ConnectionClosed", Strings.ConnectionClosed, cultureChain);
        ConnectionClosedError = GetTranslation("ConnectionClosedError", Strings.ConnectionClosedError, cultureChain);
        ConnectionError = GetTranslation("ConnectionError", Strings.ConnectionError, cultureChain);
        ConnectionEstablished = GetTranslation("ConnectionEstablished", Strings.ConnectionEstablished, cultureChain);
        ConnectionLost = GetTranslation("ConnectionLost", Strings.ConnectionLost, cultureChain);
        // Slot 67 differs between en ("Connection options") and invariant ("Connection mode").
        // With the default chain the invariant text is used only when the starting culture is the
        // invariant one.
        ConnectionMode = GetTranslation("ConnectionMode", Strings.ConnectionMode, cultureChain);
        ConnectionOnAccess = GetTranslation("ConnectionOnAccess", Strings.ConnectionOnAccess, cultureChain);
        ConnectWithSso = GetTranslation("ConnectWithSso", Strings.ConnectWithSso, cultureChain);
        ConnectWithSso_Tooltip = GetTranslation("ConnectWithSso_Tooltip", Strings.ConnectWithSso_Tooltip, cultureChain);
        Country = GetTranslation("Country", Strings.Country, cultureChain);
        DeAuthenticateAccess = GetTranslation("DeAuthenticateAccess", Strings.DeAuthenticateAccess, cultureChain);
        DeAuthenticateAccessConfirmation = GetTranslation("DeAuthenticateAccessConfirmation", Strings.DeAuthenticateAccessConfirmation, cultureChain);
        DebugMode = GetTranslation("DebugMode", Strings.DebugMode, cultureChain);
        DebugModeDescription = GetTranslation("DebugModeDescription", Strings.DebugModeDescription, cultureChain);
        Delete = GetTranslation("Delete", Strings.Delete, cultureChain);
        DeleteAccess = GetTranslation("DeleteAccess", Strings.DeleteAccess, cultureChain);
        DeleteAccessConfirmation = GetTranslation("DeleteAccessConfirmation", Strings.DeleteAccessConfirmation, cultureChain);
        Description = GetTranslation("Description", Strings.Description, cultureChain);
        DifferentPasswords = GetTranslation("DifferentPasswords", Strings.DifferentPasswords, cultureChain);
        Disconnect = GetTranslation("Disconnect", Strings.Disconnect, cultureChain);
        Disconnecting = GetTranslation("Disconnecting", Strings.Disconnecting, cultureChain);
        Edit = GetTranslation("Edit", Strings.Edit, cultureChain);
        EditAccess = GetTranslation("EditAccess", Strings.EditAccess, cultureChain);
        Element = GetTranslation("Element", Strings.Element, cultureChain);
        EmptyAddressBook = GetTranslation("EmptyAddressBook", Strings.EmptyAddressBook, cultureChain);
        EmptyIfNoPassword = GetTranslation("EmptyIfNoPassword", Strings.EmptyIfNoPassword, cultureChain);
        EnterPassword = GetTranslation("EnterPassword", Strings.EnterPassword, cultureChain);
        EnterPasswordForImportExport = GetTranslation("EnterPasswordForImportExport", Strings.EnterPasswordForImportExport, cultureChain);
        EnterPasswordToAccess = GetTranslation("EnterPasswordToAccess", Strings.EnterPasswordToAccess, cultureChain);
        ErrorCode = GetTranslation("ErrorCode", Strings.ErrorCode, cultureChain);
        // Slot 92 is filled in de with "Logs", so EventLog is German while the adjacent ErrorCode
        // (slot 91) and ExportButton (slot 93) come from en.
        EventLog = GetTranslation("EventLog", Strings.EventLog, cultureChain);
        ExportButton = GetTranslation("ExportButton", Strings.ExportButton, cultureChain);
        ExportFailed = GetTranslation("ExportFailed", Strings.ExportFailed, cultureChain);
        ExportFailedAccessDenied = GetTranslation("ExportFailedAccessDenied", Strings.ExportFailedAccessDenied, cultureChain);
        ExportMenuButton = GetTranslation("ExportMenuButton", Strings.ExportMenuButton, cultureChain);
        FailedConnection = GetTranslation("FailedConnection", Strings.FailedConnection, cultureChain);
        FallbackAddress = GetTranslation("FallbackAddress", Strings.FallbackAddress, cultureChain);
        FallbackPort = GetTranslation("FallbackPort", Strings.FallbackPort, cultureChain);
        Favorites = GetTranslation("Favorites", Strings.Favorites, cultureChain);
        FileName = GetTranslation("FileName", Strings.FileName, cultureChain);
        FileNotFound = GetTranslation("FileNotFound", Strings.FileNotFound, cultureChain);
        FindAccess = GetTranslation("FindAccess", Strings.FindAccess, cultureChain);
        // Slots 104 to 107 form a German block (address, its validation text, port and its
        // validation text). A German chain therefore resolves all four field texts for this form
        // from the de table.
        FirewallAddress = GetTranslation("FirewallAddress", Strings.FirewallAddress, cultureChain);
        FirewallAddressValidation = GetTranslation("FirewallAddressValidation", Strings.FirewallAddressValidation, cultureChain);
        FirewallPort = GetTranslation("FirewallPort", Strings.FirewallPort, cultureChain);
        FirewallPortValidation = GetTranslation("FirewallPortValidation", Strings.FirewallPortValidation, cultureChain);
        ForbiddenOption = GetTranslation("ForbiddenOption", Strings.ForbiddenOption, cultureChain);
        FormEntry_PasswordHandling_Info_PasswordErased = GetTranslation("FormEntry_PasswordHandling_Info_PasswordErased", Strings.FormEntry_PasswordHandling_Info_PasswordErased, cultureChain);
        FormEntry_PasswordHandling_Info_PasswordReplaced = GetTranslation("FormEntry_PasswordHandling_Info_PasswordReplaced", Strings.FormEntry_PasswordHandling_Info_PasswordReplaced, cultureChain);
        FormEntry_PasswordHandling_Label_NoSavedPassword = GetTranslation("FormEntry_PasswordHandling_Label_NoSavedPassword", Strings.FormEntry_PasswordHandling_Label_NoSavedPassword, cultureChain);
        FormEntry_PasswordHandling_Label_SavedPassword = GetTranslation("FormEntry_PasswordHandling_Label_SavedPassword", Strings.FormEntry_PasswordHandling_Label_SavedPassword, cultureChain);
        FormEntry_PasswordHandling_Option_SavePassword = GetTranslation("FormEntry_PasswordHandling_Option_SavePassword", Strings.FormEntry_PasswordHandling_Option_SavePassword, cultureChain);
        From = GetTranslation("From", Strings.From, cultureChain);
        GatewayUnreachable = GetTranslation("GatewayUnreachable", Strings.GatewayUnreachable, cultureChain);
        General = GetTranslation("General", Strings.General, cultureChain);
        HostcheckVerificationFailed = GetTranslation("HostcheckVerificationFailed", Strings.HostcheckVerificationFailed, cultureChain);
        Import = GetTranslation("Import", Strings.Import, cultureChain);
        ImportFailed = GetTranslation("ImportFailed", Strings.ImportFailed, cultureChain);
        ImportFailedAccessDenied = GetTranslation("ImportFailedAccessDenied", Strings.ImportFailedAccessDenied, cultureChain);
        // Slot 121 is filled in de as ".OVPN-Datei importieren". For "en-US" the chain reaches
        // "en" and gives "OpenVPN mode".
        ImportOvpn = GetTranslation("ImportOvpn", Strings.ImportOvpn, cultureChain);
        InvalidConfiguration = GetTranslation("InvalidConfiguration", Strings.InvalidConfiguration, cultureChain);
        IssuerName = GetTranslation("IssuerName", Strings.IssuerName, cultureChain);
        // The texts in this slot end with a preposition ("at", "à", "el") and have no {0}
        // placeholder, unlike slots 14 to 16.
        KeysAboutToExpire = GetTranslation("KeysAboutToExpire", Strings.KeysAboutToExpire, cultureChain);
        LastConnection = GetTranslation("LastConnection", Strings.LastConnection, cultureChain);
        // German: slot 126 gives "GPL Version". French gives "Licence GPL" from fr.
        License = GetTranslation("License", Strings.License, cultureChain);
        Locality = GetTranslation("Locality", Strings.Locality, cultureChain);
        LogBreadcrumb = GetTranslation("LogBreadcrumb", Strings.LogBreadcrumb, cultureChain);
        LogManagement = GetTranslation("LogManagement", Strings.LogManagement, cultureChain);
        LogTitle = GetTranslation("LogTitle", Strings.LogTitle, cultureChain);
        // Slots 131 to 133 are all filled in de with the same text "Manuelle Verbindung" for slots
        // 131 and 133, while en uses "Direct connection" for both.
        ManualMode = GetTranslation("ManualMode", Strings.ManualMode, cultureChain);
        ManualModeBreadcrumb = GetTranslation("ManualModeBreadcrumb", Strings.ManualModeBreadcrumb, cultureChain);
        ManualModeTitle = GetTranslation("ManualModeTitle", Strings.ManualModeTitle, cultureChain);
        Modify = GetTranslation("Modify", Strings.Modify, cultureChain);
        ModifyAccess = GetTranslation("ModifyAccess", Strings.ModifyAccess, cultureChain);
        ModifyPassword = GetTranslation("ModifyPassword", Strings.ModifyPassword, cultureChain);
        NoConnectionFound = GetTranslation("NoConnectionFound", Strings.NoConnectionFound, cultureChain);
        NotAuthenticated = GetTranslation("NotAuthenticated", Strings.NotAuthenticated, cultureChain);
        // Slot 139 is filled in de as "Offline". Its neighbours 138 (NotAuthenticated) and 140
        // (NumericFingerprint) fall back to en for German.
        NotConnected = GetTranslation("NotConnected", Strings.NotConnected, cultureChain);
        NumericFingerprint = GetTranslation("NumericFingerprint", Strings.NumericFingerprint, cultureChain);
        OldPassword = GetTranslation("OldPassword", Strings.OldPassword, cultureChain);
        Open = GetTranslation("Open", Strings.Open, cultureChain);
        OpenVPN = GetTranslation("OpenVPN", Strings.OpenVPN, cultureChain);
        OpenVpnConnectionTimeout = GetTranslation("OpenVpnConnectionTimeout", Strings.OpenVpnConnectionTimeout, cultureChain);
        OpenVpnNoMoreAvailableNetworkTapAdapter = GetTranslation("OpenVpnNoMoreAvailableNetworkTapAdapter", Strings.OpenVpnNoMoreAvailableNetworkTapAdapter, cultureChain);
        OpenVpnStartFailed = GetTranslation("OpenVpnStartFailed", Strings.OpenVpnStartFailed, cultureChain);
        OR = GetTranslation("OR", Strings.OR, cultureChain);
        Organization = GetTranslation("Organization", Strings.Organization, cultureChain);
        OrganizationalUnit = GetTranslation("OrganizationalUnit", Strings.OrganizationalUnit, cultureChain);
        Otp = GetTranslation("Otp", Strings.Otp, cultureChain);
        OtpAlreadyUsed = GetTranslation("OtpAlreadyUsed", Strings.OtpAlreadyUsed, cultureChain);
        // Slot 152 is filled in de ("OTP-Code"), while slot 150 (Otp) and slot 153
        // (OtpCodeValidation) are null there. German users therefore see "OTP-Code" beside the en
        // texts "OTP" and "Enter an OTP.".
        OtpCode = GetTranslation("OtpCode", Strings.OtpCode, cultureChain);
        OtpCodeValidation = GetTranslation("OtpCodeValidation", Strings.OtpCodeValidation, cultureChain);
        // The 28 MB figure is only part of the message text in es, fr and en. Nothing in this
        // class checks a file size, and the invariant text names no size at all.
        OvpnFileSizeValidation = GetTranslation("OvpnFileSizeValidation", Strings.OvpnFileSizeValidation, cultureChain);
        OvpnFileValidation = GetTranslation("OvpnFileValidation", Strings.OvpnFileValidation, cultureChain);
        PasswordConfirmation = GetTranslation("PasswordConfirmation", Strings.PasswordConfirmation, cultureChain);
        PasswordConnectionModal = GetTranslation("PasswordConnectionModal", Strings.PasswordConnectionModal, cultureChain);
        PasswordDecryptAddressBook = GetTranslation("PasswordDecryptAddressBook", Strings.PasswordDecryptAddressBook, cultureChain);
        PasswordEncryptAddressBook = GetTranslation("PasswordEncryptAddressBook", Strings.PasswordEncryptAddressBook, cultureChain);
        PasswordImportExportAddressBook = GetTranslation("PasswordImportExportAddressBook", Strings.PasswordImportExportAddressBook, cultureChain);
        PasswordIncorrect = GetTranslation("PasswordIncorrect", Strings.PasswordIncorrect, cultureChain);
        PasswordModification = GetTranslation("PasswordModification", Strings.PasswordModification, cultureChain);
        PasswordOvpn = GetTranslation("PasswordOvpn", Strings.PasswordOvpn, cultureChain);
        // Slots 163 to 166 hold the same word in every full table. The separate keys exist so that
        // each can be reworded alone.
        PasswordBrivavik = GetTranslation("PasswordBrivavik", Strings.PasswordBrivavik, cultureChain);
        PasswordBrivavikDetail = GetTranslation("PasswordBrivavikDetail", Strings.PasswordBrivavikDetail, cultureChain);
        PasswordBrivavikManualMode = GetTranslation("PasswordBrivavikManualMode", Strings.PasswordBrivavikManualMode, cultureChain);
        PasswordValidation = GetTranslation("PasswordValidation", Strings.PasswordValidation, cultureChain);
        PotentialSecurityRisk = GetTranslation("PotentialSecurityRisk", Strings.PotentialSecurityRisk, cultureChain);
        PotentialSecurityRiskDescription = GetTranslation("PotentialSecurityRiskDescription", Strings.PotentialSecurityRiskDescription, cultureChain);
        Protect = GetTranslation("Protect", Strings.Protect, cultureChain);
        ProtectAccess = GetTranslation("ProtectAccess", Strings.ProtectAccess, cultureChain);
        ProtectAccessWithPassword = GetTranslation("ProtectAccessWithPassword", Strings.ProtectAccessWithPassword, cultureChain);
        // Slot 173 is filled in de ("Schnelle Verbindung"). It is the only German entry between
        // slots 153 and 184.
        QuickConnection = GetTranslation("QuickConnection", Strings.QuickConnection, cultureChain);
        RemovePassword = GetTranslation("RemovePassword", Strings.RemovePassword, cultureChain);
        SaveAddressBook = GetTranslation("SaveAddressBook", Strings.SaveAddressBook, cultureChain);
        SearchLog = GetTranslation("SearchLog", Strings.SearchLog, cultureChain);
        SeeMore = GetTranslation("SeeMore", Strings.SeeMore, cultureChain);
        SelectAddressBook = GetTranslation("SelectAddressBook", Strings.SelectAddressBook, cultureChain);
        SelectAFile = GetTranslation("SelectAFile", Strings.SelectAFile, cultureChain);
        SelectOpenVpnFile = GetTranslation("SelectOpenVpnFile", Strings.SelectOpenVpnFile, cultureChain);
        ServiceUnreachable = GetTranslation("ServiceUnreachable", Strings.ServiceUnreachable, cultureChain);
        ShowCertificate = GetTranslation("ShowCertificate", Strings.ShowCertificate, cultureChain);
        Since_Date = GetTranslation("Since_Date", Strings.Since_Date, cultureChain);
        BrivavikCannotDownloadConfigurationBadParameters = GetTranslation("BrivavikCannotDownloadConfigurationBadParameters", Strings.BrivavikCannotDownloadConfigurationBadParameters, cultureChain);
        BrivavikMode = GetTranslation("BrivavikMode", Strings.BrivavikMode, cultureChain);
        SortBy = GetTranslation("SortBy", Strings.SortBy, cultureChain);
        SslVpn = GetTranslation("SslVpn", Strings.SslVpn, cultureChain);
        SSO = GetTranslation("SSO", Strings.SSO, cultureChain);
        State = GetTranslation("State", Strings.State, cultureChain);
        SubjectName = GetTranslation("SubjectName", Strings.SubjectName, cultureChain);
        SuccessfulConnection = GetTranslation("SuccessfulConnection", Strings.SuccessfulConnection, cultureChain);
        To = GetTranslation("To", Strings.To, cultureChain);
        To_Date = GetTranslation("To_Date", Strings.To_Date, cultureChain);
        UntrustedCertificate = GetTranslation("UntrustedCertificate", Strings.UntrustedCertificate, cultureChain);
        UpdateEntryError = GetTranslation("UpdateEntryError", Strings.UpdateEntryError, cultureChain);
        // Slot 196 is filled in de ("Multifaktor-Authentifizierung verwenden"), as are 197 and
        // 198. For en, slot 196 reads "Use an OTP", the same text as slot 9.
        UseMultifactorAuthentication = GetTranslation("UseMultifactorAuthentication", Strings.UseMultifactorAuthentication, cultureChain);
        Username = GetTranslation("Username", Strings.Username, cultureChain);
        UsernameValidation = GetTranslation("UsernameValidation", Strings.UsernameValidation, cultureChain);
        Validation = GetTranslation("Validation", Strings.Validation, cultureChain);
        Validity = GetTranslation("Validity", Strings.Validity, cultureChain);
        VerifyCredentials = GetTranslation("VerifyCredentials", Strings.VerifyCredentials, cultureChain);
        WaitingConnection = GetTranslation("WaitingConnection", Strings.WaitingConnection, cultureChain);
        // Last assignment: slot 203, null in de. German gets en "Pending user authentication", and
        // the invariant culture gets "Waiting for authentication". When the constructor returns
        // without throwing, every property holds a non-null string.
        WaitingForAuthentication = GetTranslation("WaitingForAuthentication", Strings.WaitingForAuthentication, cultureChain);
    }

    /// <summary>
    /// Each property below is set only in the constructor and is never null after a successful
    /// construction, because GetTranslation either returns a non-null string or throws.
    /// </summary>
    public string AbortingConnection { get; }

    /// <summary>
    /// Resolved from slot 1, which every table fills. For "de" it is "Info", for "es" it is
    /// "Información", and for the invariant culture it is "About".
    /// </summary>
    public string About { get; }

    public string AcceptCertificate { get; }

    public string AccessManagement { get; }

    public string AccessManagementBreadcrumb { get; }

    public string AccessManagementTitle { get; }

    public string AccessName { get; }

    public string AccessNameAlreadyExists { get; }

    public string AccessNameValidation { get; }

    public string Activate { get; }

    public string AddAccess { get; }

    public string AddEntryError { get; }

    public string AddNewAccess { get; }

    public string AddressBook { get; }

    /// <summary>
    /// Template with a {0} placeholder. The value holds the raw translated template, so it needs
    /// formatting before display.
    /// </summary>
    public string AddressBook_ImportFailed_DuplicateNames { get; }

    public string AddressBook_ImportFailed_InvalidEntries { get; }

    /// <summary>
    /// Same {0} template convention as slots 14 and 15.
    /// </summary>
    public string AddressBook_ImportFailed_MutlipleAutomountEntries { get; }

    public string AddVPNConnection { get; }

    public string AdvancedDotted { get; }

    public string AdvancedSettings { get; }

    public string AdvancedSettingsBreadcrumb { get; }

    public string Authenticated { get; }

    public string Authentication { get; }

    public string AuthenticationError { get; }

    public string AuthenticationFailed { get; }

    public string Auto { get; }

    public string AutomaticConnection { get; }

    public string AutoMountErrorDescription { get; }

    public string AutoMountErrorTitle { get; }

    /// <summary>
    /// Can contain embedded "\n" line breaks depending on the culture, as for es and invariant.
    /// </summary>
    public string AutoMountToolTip { get; }

    public string Back { get; }

    public string BadOldPassword { get; }

    public string Cancel { get; }

    public string CancelAskPassword { get; }

    public string CancelRecommended { get; }

    public string CertificateDetails { get; }

    public string CertificateValidationError { get; }

    public string CertificateValidationIgnoreApproval { get; }

    public string ChangeAccess { get; }

    public string ChoseAFile { get; }

    public string ClientErrorHttpClientRequestTimeout { get; }

    public string ClientErrorUnknownError { get; }

    public string Close { get; }

    public string CommonName { get; }

    /// <summary>
    /// Slot 44. For "de" it is "Anmelden", for fr it is "Se connecter", and for en it is "Connect".
    /// </summary>
    public string Connect { get; }

    public string Connected { get; }

    public string ConnectedTo { get; }

    public string Connecting { get; }

    public string ConnectingStatusAddRoutes { get; }

    public string ConnectingStatusAssignIp { get; }

    public string ConnectingStatusAuth { get; }

    public string ConnectingStatusAuthFailed { get; }

    public string ConnectingStatusConnected { get; }

    public string ConnectingStatusConnecting { get; }

    public string ConnectingStatusExiting { get; }

    public string ConnectingStatusGetConfig { get; }

    /// <summary>
    /// Slot 56. Its en text is "Waiting for the local service", and the invariant text is "Waiting
    /// for local service".
    /// </summary>
    public string ConnectingStatusNone { get; }

    public string ConnectingStatusReconnecting { get; }

    public string ConnectingStatusResolve { get; }

    public string ConnectingStatusTcpConnect { get; }

    public string ConnectingStatusWait { get; }

    public string ConnectingTo { get; }

    public string ConnectionClosed { get; }

    public string ConnectionClosedError { get; }

    public string ConnectionError { get; }

    public string ConnectionEstablished { get; }

    public string ConnectionLost { get; }

    public string ConnectionMode { get; }

    public string ConnectionOnAccess { get; }

    public string ConnectWithSso { get; }

    public string ConnectWithSso_Tooltip { get; }

    public string Country { get; }

    public string DeAuthenticateAccess { get; }

    public string DeAuthenticateAccessConfirmation { get; }

    public string DebugMode { get; }

    public string DebugModeDescription { get; }

    public string Delete { get; }

    public string DeleteAccess { get; }

    public string DeleteAccessConfirmation { get; }

    public string Description { get; }

    public string DifferentPasswords { get; }

    public string Disconnect { get; }

    public string Disconnecting { get; }

    public string Edit { get; }

    public string EditAccess { get; }

    public string Element { get; }

    public string EmptyAddressBook { get; }

    public string EmptyIfNoPassword { get; }

    public string EnterPassword { get; }

    public string EnterPasswordForImportExport { get; }

    public string EnterPasswordToAccess { get; }

    public string ErrorCode { get; }

    /// <summary>
    /// Slot 92. German gets "Logs", and other cultures get their full-table text ("Connection logs"
    /// in en).
    /// </summary>
    public string EventLog { get; }

    public string ExportButton { get; }

    public string ExportFailed { get; }

    public string ExportFailedAccessDenied { get; }

    public string ExportMenuButton { get; }

    public string FailedConnection { get; }

    public string FallbackAddress { get; }

    public string FallbackPort { get; }

    public string Favorites { get; }

    public string FileName { get; }

    public string FileNotFound { get; }

    public string FindAccess { get; }

    /// <summary>
    /// Slot 104. For a German chain it is "Firewall-Adresse", and for en it is "Server".
    /// </summary>
    public string FirewallAddress { get; }

    public string FirewallAddressValidation { get; }

    public string FirewallPort { get; }

    public string FirewallPortValidation { get; }

    public string ForbiddenOption { get; }

    public string FormEntry_PasswordHandling_Info_PasswordErased { get; }

    public string FormEntry_PasswordHandling_Info_PasswordReplaced { get; }

    public string FormEntry_PasswordHandling_Label_NoSavedPassword { get; }

    public string FormEntry_PasswordHandling_Label_SavedPassword { get; }

    public string FormEntry_PasswordHandling_Option_SavePassword { get; }

    public string From { get; }

    public string GatewayUnreachable { get; }

    public string General { get; }

    public string HostcheckVerificationFailed { get; }

    public string Import { get; }

    public string ImportFailed { get; }

    public string ImportFailedAccessDenied { get; }

    public string ImportOvpn { get; }

    public string InvalidConfiguration { get; }

    public string IssuerName { get; }

    public string KeysAboutToExpire { get; }

    public string LastConnection { get; }

    /// <summary>
    /// Slot 126. For German it is "GPL Version", and for en it is "GPL license".
    /// </summary>
    public string License { get; }

    public string Locality { get; }

    public string LogBreadcrumb { get; }

    public string LogManagement { get; }

    public string LogTitle { get; }

    public string ManualMode { get; }

    public string ManualModeBreadcrumb { get; }

    public string ManualModeTitle { get; }

    public string Modify { get; }

    public string ModifyAccess { get; }

    public string ModifyPassword { get; }

    public string NoConnectionFound { get; }

    public string NotAuthenticated { get; }

    /// <summary>
    /// Slot 139. For German it is "Offline", for en it is "Disconnected", and for the invariant
    /// culture it is "You are not connected".
    /// </summary>
    public string NotConnected { get; }

    public string NumericFingerprint { get; }

    public string OldPassword { get; }

    public string Open { get; }

    public string OpenVPN { get; }

    public string OpenVpnConnectionTimeout { get; }

    public string OpenVpnNoMoreAvailableNetworkTapAdapter { get; }

    public string OpenVpnStartFailed { get; }

    public string OR { get; }

    public string Organization { get; }

    public string OrganizationalUnit { get; }

    public string Otp { get; }

    public string OtpAlreadyUsed { get; }

    public string OtpCode { get; }

    public string OtpCodeValidation { get; }

    /// <summary>
    /// Slot 154. The size in the message is text only.
    /// </summary>
    public string OvpnFileSizeValidation { get; }

    public string OvpnFileValidation { get; }

    public string PasswordConfirmation { get; }

    public string PasswordConnectionModal { get; }

    public string PasswordDecryptAddressBook { get; }

    public string PasswordEncryptAddressBook { get; }

    public string PasswordImportExportAddressBook { get; }

    public string PasswordIncorrect { get; }

    public string PasswordModification { get; }

    public string PasswordOvpn { get; }

    public string PasswordBrivavik { get; }

    public string PasswordBrivavikDetail { get; }

    public string PasswordBrivavikManualMode { get; }

    public string PasswordValidation { get; }

    public string PotentialSecurityRisk { get; }

    public string PotentialSecurityRiskDescription { get; }

    public string Protect { get; }

    public string ProtectAccess { get; }

    public string ProtectAccessWithPassword { get; }

    /// <summary>
    /// Slot 173. For German it is "Schnelle Verbindung", and for en it is "Quick connection".
    /// </summary>
    public string QuickConnection { get; }

    public string RemovePassword { get; }

    public string SaveAddressBook { get; }

    public string SearchLog { get; }

    public string SeeMore { get; }

    public string SelectAddressBook { get; }

    public string SelectAFile { get; }

    public string SelectOpenVpnFile { get; }

    public string ServiceUnreachable { get; }

    public string ShowCertificate { get; }

    public string Since_Date { get; }

    public string BrivavikCannotDownloadConfigurationBadParameters { get; }

    public string BrivavikMode { get; }

    public string SortBy { get; }

    public string SslVpn { get; }

    public string SSO { get; }

    public string State { get; }

    public string SubjectName { get; }

    public string SuccessfulConnection { get; }

    public string To { get; }

    public string To_Date { get; }

    public string UntrustedCertificate { get; }

    public string UpdateEntryError { get; }

    public string UseMultifactorAuthentication { get; }

    public string Username { get; }

    public string UsernameValidation { get; }

    public string Validation { get; }

    public string Validity { get; }

    public string VerifyCredentials { get; }

    public string WaitingConnection { get; }

    /// <summary>
    /// Slot 203, the highest index. German falls back to en here.
    /// </summary>
    public string WaitingForAuthentication { get; }

    /// <summary>
    /// Builds the ordered list of cultures that GetTranslation tries. It starts with the given
    /// culture itself, then follows GetParent until the invariant culture has been added, which is
    /// always the final entry. Example for "it-IT": it-IT, then its Parent "it"; because "it"'s
    /// parent is the invariant culture, the next step is "en", and then "". Neither it-IT nor it
    /// has a table, so en answers every key.
    /// </summary>
    private static IList<CultureInfo> GetCultureChain(CultureInfo startingCulture)
    {
        // A new "en" culture built on each call. GetParent sends any other neutral culture to this
        // object and, once the chain holds this object, continues to its Parent, the invariant
        // culture. That detour is what puts the English table ahead of the invariant one.
        var cultureEn = new CultureInfo("en");

        // Two cases. The first case keeps the normal parent: it applies when the culture is
        // cultureEn itself, or when its parent is a real culture rather than the invariant one
        // (for "fr-BE" the parent is "fr"). Otherwise, meaning a neutral culture such as "fr" or
        // "es" whose parent is the invariant culture, it returns cultureEn instead. So "fr" maps
        // to cultureEn, and cultureEn maps to the invariant culture.
        CultureInfo GetParent(CultureInfo culture) => culture == cultureEn || culture.Parent != CultureInfo.InvariantCulture ? culture.Parent : cultureEn;

        // We compute the chain of fallbacks for the client's culture.
        // Example: client culture is "fr-BE" (Belgian French).
        // The chain of fallbacks is :
        // 1. "fr-BE"
        // 2. "fr"    (Default French)
        // 3. "en"    (English)
        // 4. ""      (Invariant language)
        // For "fr-CA" (Canadian French) the chain is 1. "fr-CA" - 2. "fr" - 3. "en" - 4. ""
        // For "en-GB" (UK English) the chain is 1. "en-GB" - 2. "en" - 3. "" (3: no inheritance from the other English)
        var cultureChain = new List<CultureInfo>(8);
        // The requested culture always comes first, even if no table matches its Name.
        // GetTableForCulture then returns null for it and the lookup simply moves on.
        cultureChain.Add(startingCulture);
        CultureInfo current = startingCulture;
        // The loop adds parents until the culture just added is the invariant one. Starting from
        // the invariant culture itself adds nothing more, giving a one-element chain. From a
        // specific culture it adds the neutral parent, then cultureEn, then the invariant culture.
        while (current != CultureInfo.InvariantCulture)
        {
            // GetParent decides the next step, including the detour to English. The result is
            // added even when it has no table.
            current = GetParent(current);
            cultureChain.Add(current);
        }

        // The list is returned as IList, so a custom chain passed to the second constructor only
        // has to match this shape: most specific culture first, fallbacks after it.
        return cultureChain;
    }

    /// <summary>
    /// Matches on the exact culture Name, so only the neutral cultures es, fr, de, en and the
    /// invariant culture ("") have tables. Regional names such as "fr-BE" or "en-US" return null,
    /// and their text comes from the parent reached next in the chain. A null return means "no
    /// table here", not an error.
    /// </summary>
    private static string[] GetTableForCulture(CultureInfo culture) => culture.Name switch
    {
        "es" => _resourceTable_es,
        "fr" => _resourceTable_fr,
        "" => _resourceTable_invariant,
        "de" => _resourceTable_de,
        "en" => _resourceTable_en,
        _ => null
    };

    /// <summary>
    /// Returns the first non-null string at the given index, scanning the chain in order. For
    /// "de-DE" and index 0: de-DE gives no table, then de gives null at 0, then en gives "Canceling
    /// connection", which is returned. The cost is at most one table check per chain entry. Since
    /// the constructor calls this once per property, a throw here aborts construction of the whole
    /// object.
    /// </summary>
    private static string GetTranslation(string key, int index, IList<CultureInfo> cultureChain)
    {
        // Order matters: an earlier culture's text always wins over a later one's for the same
        // index, even if the later table is more complete.
        for (int i = 0; i < cultureChain.Count; i++)
        {
            // A null result means this culture has no table at all. The loop then continues to the
            // next culture rather than stopping.
            string[] table = GetTableForCulture(cultureChain[i]);

            // The type pattern fails for a null slot, which is how a partial table such as de
            // defers a key to the next culture. An empty string is not null, so it would match and
            // be returned. If index is beyond the table's length, the array access throws before
            // the pattern is tested.
            if (table != null && table[index] is string translation)
            {
                // The found string is returned as is, without formatting. Templates such as those
                // in slots 14 to 16 keep their {0}.
                return translation;
            }
        }

        // Reached only when every culture in the chain either has no table or has null at this
        // index. With the chain from GetCultureChain that means both the en and invariant slots
        // were null. The key text is used only here, to name the key in the message.
        throw new Exception("Could not find translation for key " + key);
    }
}
