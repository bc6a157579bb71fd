/* Stand-in for msi.dll (the Windows Installer service), built as a Linux .so for Mono: it is
   not the real installer. It keeps the installed products, their properties, features and
   applied patches in the plain text file state.txt in the stand-ins' state folder
   ($MSI_STANDIN_DIR, /var/lib/msi-standin when unset), one "product<TAB>name<TAB>value" line
   each (g_strescape'd). Packages (.msi) and patches (.msp) are read through libmsi: product
   facts from the Property table, the patch code from PID_REVNUMBER of the summary information.
   A transaction is the file "transaction" (owner pid and name) plus a snapshot of state.txt
   that a rollback restores. Install level, UI level and reinstall mode bits other than the
   package re-cache are recorded or ignored, as nothing is really installed. */
#include "common.h"
#include <errno.h>
#include <fcntl.h>
#include <libmsi.h>
#include <signal.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_FEATURE 1606
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INVALID_HANDLE_STATE 1609
#define ERROR_INSTALL_SOURCE_ABSENT 1612
#define ERROR_INSTALL_ALREADY_RUNNING 1618
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define ERROR_PATCH_PACKAGE_OPEN_FAILED 1635
#define ERROR_PATCH_PACKAGE_INVALID 1636
#define ERROR_UNKNOWN_PATCH 1647
#define ERROR_SUCCESS_REBOOT_REQUIRED 3010
#define INSTALLSTATE_ADVERTISED 1
#define INSTALLSTATE_ABSENT 2
#define INSTALLTYPE_SINGLE_INSTANCE 2
#define REINSTALLMODE_PACKAGE 0x400

typedef struct { char *product, *name, *value; } Entry;

static GArray *state;           /* of Entry, loaded from state.txt under the lock */
static int lock_fd = -1;
static GMutex lock_mutex;       /* the threads of this process, as flock serves processes */
static FILE *log_file;
static int ui_level = 1;        /* INSTALLUILEVEL_DEFAULT */
static void *ui_owner;

/* ---- log ---- */

static void trace(const char *format, ...)
{
    if (!log_file)
        return;
    char stamp[16];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%H:%M:%S", localtime(&now));
    fprintf(log_file, "MSI (s) (%d) [%s]: ", (int)getpid(), stamp);
    va_list args;
    va_start(args, format);
    vfprintf(log_file, format, args);
    va_end(args);
    fputc('\n', log_file);
    fflush(log_file);
}

/* ---- state file ---- */

static void entry_clear(gpointer p)
{
    Entry *e = p;
    g_free(e->product);
    g_free(e->name);
    g_free(e->value);
}

static void state_read(const char *text)
{
    if (state)
        g_array_free(state, TRUE);
    state = g_array_new(FALSE, FALSE, sizeof(Entry));
    g_array_set_clear_func(state, entry_clear);
    char **lines = g_strsplit(text ? text : "", "\n", -1);
    for (char **line = lines; *line; line++) {
        char **f = g_strsplit(*line, "\t", 3);
        if (g_strv_length(f) == 3) {
            Entry e = { g_strcompress(f[0]), g_strcompress(f[1]), g_strcompress(f[2]) };
            g_array_append_val(state, e);
        }
        g_strfreev(f);
    }
    g_strfreev(lines);
}

static char *state_text(void)
{
    GString *s = g_string_new(NULL);
    for (guint i = 0; i < state->len; i++) {
        Entry *e = &g_array_index(state, Entry, i);
        char *p = g_strescape(e->product, NULL), *n = g_strescape(e->name, NULL), *v = g_strescape(e->value, NULL);
        g_string_append_printf(s, "%s\t%s\t%s\n", p, n, v);
        g_free(p);
        g_free(n);
        g_free(v);
    }
    return g_string_free(s, FALSE);
}

static char *read_file(const char *name)
{
    char *path = standin_state_file(name), *text = NULL;
    g_file_get_contents(path, &text, NULL, NULL);
    g_free(path);
    return text;
}

static void write_file(const char *name, const char *text)
{
    char *path = standin_state_file(name);
    if (text)
        g_file_set_contents(path, text, -1, NULL);
    else
        unlink(path);
    g_free(path);
}

static const char *get(const char *product, const char *name)
{
    for (guint i = 0; i < state->len; i++) {
        Entry *e = &g_array_index(state, Entry, i);
        if (!strcmp(e->product, product) && !strcmp(e->name, name))
            return e->value;
    }
    return NULL;
}

/* Sets a value; a NULL value removes it, a NULL name removes the whole product. */
static void set(const char *product, const char *name, const char *value)
{
    for (guint i = state->len; i-- > 0;) {
        Entry *e = &g_array_index(state, Entry, i);
        if (!strcmp(e->product, product) && (!name || !strcmp(e->name, name)))
            g_array_remove_index(state, i);
    }
    if (name && value) {
        Entry e = { g_strdup(product), g_strdup(name), g_strdup(value) };
        g_array_append_val(state, e);
    }
}

static gboolean installed(const char *product)
{
    return product && get(product, "State");
}

/* Pid of the process whose transaction is open, 0 when none is. */
static int transaction_owner(void)
{
    char *text = read_file("transaction");
    int pid = text ? atoi(text) : 0;
    g_free(text);
    return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM) ? pid : 0;
}

/* Another process's open transaction keeps every other process from changing products. */
static gboolean busy(void)
{
    int owner = transaction_owner();
    return owner && owner != getpid();
}

/* Takes the state lock and loads the state; every call that reads or changes it starts here. */
static void lock_state(void)
{
    g_mutex_lock(&lock_mutex);
    char *path = standin_state_file("lock");
    lock_fd = open(path, O_CREAT | O_RDWR, 0644);
    g_free(path);
    if (lock_fd >= 0)
        flock(lock_fd, LOCK_EX);
    char *owner = read_file("transaction");
    if (owner && !transaction_owner()) {
        /* its process ended without ending it: roll it back */
        char *snapshot = read_file("transaction.rollback");
        write_file("state.txt", snapshot ? snapshot : "");
        write_file("transaction.rollback", NULL);
        write_file("transaction", NULL);
        g_free(snapshot);
    }
    g_free(owner);
    char *text = read_file("state.txt");
    state_read(text);
    g_free(text);
}

/* Deletes the cached packages (packages/<product code>.msi) of products no longer installed. */
static void prune_packages(void)
{
    char *folder = standin_state_file("packages");
    GDir *dir = g_dir_open(folder, 0, NULL);
    for (const char *name; dir && (name = g_dir_read_name(dir));) {
        char *product = g_strndup(name, strcspn(name, ".")), *path = g_build_filename(folder, name, NULL);
        if (!installed(product))
            unlink(path);
        g_free(product);
        g_free(path);
    }
    if (dir)
        g_dir_close(dir);
    g_free(folder);
}

/* Saves the state when asked and drops the lock. Outside a transaction, packages of removed
   products go at once; within one, at its end, as a rollback brings them back. */
static guint unlock_state(gboolean save, guint rc)
{
    if (save) {
        char *text = state_text();
        write_file("state.txt", text);
        g_free(text);
        if (!transaction_owner())
            prune_packages();
    }
    if (lock_fd >= 0)
        close(lock_fd);
    lock_fd = -1;
    g_mutex_unlock(&lock_mutex);
    return rc;
}

/* ---- packages ---- */

static LibmsiDatabase *open_package(const char *path)
{
    if (!path || !g_file_test(path, G_FILE_TEST_IS_REGULAR))
        return NULL;
    LibmsiDatabase *db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    if (!db)
        db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY | LIBMSI_DB_FLAGS_PATCH, NULL, NULL);
    return db;
}

/* First column of the first row of a query with one parameter; g_free the result. */
static char *query_value(LibmsiDatabase *db, const char *sql, const char *param)
{
    char *value = NULL;
    LibmsiQuery *query = libmsi_query_new(db, sql, NULL);
    LibmsiRecord *params = libmsi_record_new(1), *row = NULL;
    libmsi_record_set_string(params, 1, param);
    if (query && libmsi_query_execute(query, params, NULL) && (row = libmsi_query_fetch(query, NULL)))
        value = libmsi_record_get_string(row, 1);
    if (row)
        g_object_unref(row);
    if (query)
        g_object_unref(query);
    g_object_unref(params);
    return value;
}

static char *package_property(LibmsiDatabase *db, const char *name)
{
    return query_value(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", name);
}

/* Patch code of an .msp: the first GUID of PID_REVNUMBER. */
static guint patch_code(const char *path, char **code)
{
    LibmsiDatabase *db = open_package(path);
    if (!db)
        return ERROR_PATCH_PACKAGE_OPEN_FAILED;
    LibmsiSummaryInfo *si = libmsi_summary_info_new(db, 0, NULL);
    const char *revision = si ? libmsi_summary_info_get_string(si, LIBMSI_PROPERTY_UUID, NULL) : NULL;
    guint rc = ERROR_PATCH_PACKAGE_INVALID;
    if (revision && strlen(revision) >= 38 && revision[0] == '{' && revision[37] == '}') {
        *code = g_ascii_strup(revision, 38);
        rc = ERROR_SUCCESS;
    }
    if (si)
        g_object_unref(si);
    g_object_unref(db);
    return rc;
}

/* Windows Installer command line "NAME=value NAME="quoted ""value""" as name, value pairs. */
static char **parse_command_line(const char *s)
{
    GPtrArray *pairs = g_ptr_array_new();
    while (s && *s) {
        while (g_ascii_isspace(*s))
            s++;
        const char *eq = strchr(s, '=');
        if (!*s || !eq)
            break;
        g_ptr_array_add(pairs, g_strstrip(g_strndup(s, eq - s)));
        GString *value = g_string_new(NULL);
        s = eq + 1;
        if (*s == '"') {
            for (s++; *s && !(*s == '"' && s[1] != '"'); s++) {
                if (*s == '"')
                    s++;
                g_string_append_c(value, *s);
            }
            if (*s)
                s++;
        } else {
            while (*s && !g_ascii_isspace(*s))
                g_string_append_c(value, *s++);
        }
        g_ptr_array_add(pairs, g_string_free(value, FALSE));
    }
    g_ptr_array_add(pairs, NULL);
    return (char **)g_ptr_array_free(pairs, FALSE);
}

static const char *command_value(char **pairs, const char *name)
{
    for (; pairs && pairs[0]; pairs += 2)
        if (!strcmp(pairs[0], name))
            return pairs[1];
    return NULL;
}

/* REBOOT=Force (or F) asks for a restart: 3010 instead of success. */
static guint done(char **pairs)
{
    const char *reboot = command_value(pairs, "REBOOT");
    return reboot && (reboot[0] == 'F' || reboot[0] == 'f') ? ERROR_SUCCESS_REBOOT_REQUIRED : ERROR_SUCCESS;
}

/* Records what MsiGetProductInfo returns for a product from its package and command line.
   A package that is not the cached copy is cached again as LocalPackage. */
static void record_product(LibmsiDatabase *db, const char *product, const char *package, char **pairs)
{
    char *cache_name = g_strdup_printf("packages/%s.msi", product), *cache = standin_state_file(cache_name);
    if (strcmp(package, cache)) {
        char *bytes = NULL, *folder = g_path_get_dirname(cache), *source = g_path_get_dirname(package);
        gsize length = 0;
        standin_mkdirs(folder);
        if (g_file_get_contents(package, &bytes, &length, NULL))
            g_file_set_contents(cache, bytes, length, NULL);
        char *base = g_path_get_basename(package), *slash = g_strconcat(source, "/", NULL);
        set(product, "InstallSource", slash);
        set(product, "PackageName", base);
        g_free(base);
        g_free(slash);
        g_free(bytes);
        g_free(folder);
        g_free(source);
    }
    set(product, "LocalPackage", cache);
    for (; pairs && pairs[0]; pairs += 2)
        set(product, pairs[0], pairs[1]);
    static const char *facts[][2] = { { "ProductName", "ProductName" }, { "InstalledProductName", "ProductName" },
        { "VersionString", "ProductVersion" }, { "Publisher", "Manufacturer" } };
    for (size_t i = 0; i < G_N_ELEMENTS(facts); i++) {
        char *value = package_property(db, facts[i][1]);
        set(product, facts[i][0], value);
        g_free(value);
    }
    const char *location = NULL;
    char *from_package = NULL;
    static const char *location_names[] = { "ARPINSTALLLOCATION", "INSTALLDIR", "TARGETDIR" };
    for (size_t i = 0; i < G_N_ELEMENTS(location_names) && !location; i++)
        location = get(product, location_names[i]);
    for (size_t i = 0; i < G_N_ELEMENTS(location_names) && !location; i++)
        location = from_package = package_property(db, location_names[i]);
    set(product, "InstallLocation", location ? location : "");
    char date[16];
    time_t now = time(NULL);
    strftime(date, sizeof date, "%Y%m%d", localtime(&now));
    set(product, "InstallDate", date);
    g_free(from_package);
    g_free(cache_name);
    g_free(cache);
}

/* ---- exported functions ---- */

int MsiSetInternalUI(int level, void **owner)
{
    int previous = ui_level;
    if (level)
        ui_level = level;
    if (owner) {
        void *old = ui_owner;
        ui_owner = *owner;
        *owner = old;
    }
    trace("MsiSetInternalUI(%d) returned %d", level, previous);
    return previous;
}

/* The log is appended to and flushed line by line, whatever the attributes ask. */
guint MsiEnableLogW(guint mode, const uint16_t *log_path, guint attributes)
{
    if (log_file)
        fclose(log_file);
    log_file = NULL;
    char *path = standin_path(standin_utf8(log_path));
    guint rc = ERROR_SUCCESS;
    if (path && mode) {
        char *folder = g_path_get_dirname(path);
        standin_mkdirs(folder);
        g_free(folder);
        log_file = fopen(path, "a");
        rc = log_file ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
        trace("=== Logging started: mode 0x%x, attributes 0x%x ===", mode, attributes);
    }
    g_free(path);
    return rc;
}

typedef struct { guint32 cbSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformID; } DLLVERSIONINFO;

guint DllGetVersion(DLLVERSIONINFO *version)
{
    guint rc = 0x80070057; /* E_INVALIDARG */
    if (version && version->cbSize >= sizeof *version) {
        version->dwMajorVersion = 5;
        version->dwMinorVersion = 0;
        version->dwBuildNumber = 0;
        version->dwPlatformID = 2; /* DLLVER_PLATFORM_NT */
        rc = 0;
    }
    trace("DllGetVersion() returned 0x%x", rc);
    return rc;
}

guint MsiBeginTransactionW(const uint16_t *name, guint attributes, guint *id, void **event)
{
    char *text = standin_utf8(name);
    lock_state();
    guint rc = ERROR_INSTALL_ALREADY_RUNNING;
    if (!transaction_owner()) {
        char *snapshot = read_file("state.txt"), *owner = g_strdup_printf("%d\t%s\n", (int)getpid(), text ? text : "");
        write_file("transaction.rollback", snapshot ? snapshot : "");
        write_file("transaction", owner);
        g_free(snapshot);
        g_free(owner);
        rc = ERROR_SUCCESS;
    }
    if (id)
        *id = rc ? 0 : (guint)getpid();
    if (event)
        *event = NULL;
    unlock_state(FALSE, rc);
    trace("MsiBeginTransactionW(\"%s\", %u) returned %u", text ? text : "", attributes, rc);
    g_free(text);
    return rc;
}

guint MsiEndTransaction(guint commit)
{
    lock_state();
    guint rc = ERROR_INVALID_HANDLE_STATE;
    if (transaction_owner() == getpid()) {
        char *snapshot = read_file("transaction.rollback");
        if (!commit)
            state_read(snapshot);
        g_free(snapshot);
        write_file("transaction.rollback", NULL);
        write_file("transaction", NULL);
        rc = ERROR_SUCCESS;
    }
    unlock_state(rc == ERROR_SUCCESS, rc);
    trace("MsiEndTransaction(%s) returned %u", commit ? "commit" : "rollback", rc);
    return rc;
}

guint MsiInstallProductW(const uint16_t *package_path, const uint16_t *command_line)
{
    char *package = standin_path(standin_utf8(package_path)), *command = standin_utf8(command_line), *product = NULL;
    char **pairs = parse_command_line(command);
    lock_state();
    LibmsiDatabase *db = NULL;
    guint rc = ERROR_INSTALL_ALREADY_RUNNING;
    if (!busy()) {
        db = open_package(package);
        product = db ? package_property(db, "ProductCode") : NULL;
        rc = !db ? ERROR_INSTALL_PACKAGE_OPEN_FAILED : !product ? ERROR_INSTALL_PACKAGE_INVALID : done(pairs);
    }
    const char *remove = command_value(pairs, "REMOVE");
    if (product && remove && !g_ascii_strcasecmp(remove, "ALL")) {
        rc = installed(product) ? rc : ERROR_UNKNOWN_PRODUCT;
        set(product, NULL, NULL);
    } else if (product) {
        set(product, "State", "5");
        record_product(db, product, package, pairs);
    }
    if (db)
        g_object_unref(db);
    unlock_state(product != NULL, rc);
    trace("MsiInstallProductW(\"%s\", \"%s\") returned %u", package, command ? command : "", rc);
    g_free(package);
    g_free(command);
    g_free(product);
    g_strfreev(pairs);
    return rc;
}

guint MsiReinstallProductW(const uint16_t *product_code, guint mode)
{
    char *product = standin_utf8(product_code), *source = NULL;
    lock_state();
    guint rc = busy() ? ERROR_INSTALL_ALREADY_RUNNING : !installed(product) ? ERROR_UNKNOWN_PRODUCT : ERROR_SUCCESS;
    if (!rc) {
        source = mode & REINSTALLMODE_PACKAGE
            ? g_strconcat(get(product, "InstallSource"), get(product, "PackageName"), NULL)
            : g_strdup(get(product, "LocalPackage"));
        LibmsiDatabase *db = open_package(source);
        rc = db ? ERROR_SUCCESS : ERROR_INSTALL_SOURCE_ABSENT;
        if (db) {
            record_product(db, product, source, NULL);
            g_object_unref(db);
        }
    }
    unlock_state(!rc, rc);
    trace("MsiReinstallProductW(\"%s\", 0x%x) returned %u", product, mode, rc);
    g_free(product);
    g_free(source);
    return rc;
}

guint MsiConfigureProductExW(const uint16_t *product_code, int level, int install_state, const uint16_t *command_line)
{
    char *product = standin_utf8(product_code), *command = standin_utf8(command_line);
    char **pairs = parse_command_line(command);
    lock_state();
    guint rc = busy() ? ERROR_INSTALL_ALREADY_RUNNING : !installed(product) ? ERROR_UNKNOWN_PRODUCT : done(pairs);
    const char *remove = command_value(pairs, "REMOVE");
    if (rc == ERROR_SUCCESS || rc == ERROR_SUCCESS_REBOOT_REQUIRED) {
        if (install_state == INSTALLSTATE_ABSENT || (remove && !g_ascii_strcasecmp(remove, "ALL"))) {
            set(product, NULL, NULL);
        } else {
            set(product, "State", install_state == INSTALLSTATE_ADVERTISED ? "1" : "5");
            for (char **p = pairs; p[0]; p += 2)
                set(product, p[0], p[1]);
        }
    }
    unlock_state(TRUE, rc);
    trace("MsiConfigureProductExW(\"%s\", %d, %d, \"%s\") returned %u", product, level, install_state, command ? command : "", rc);
    g_free(product);
    g_free(command);
    g_strfreev(pairs);
    return rc;
}

guint MsiConfigureProductW(const uint16_t *product_code, int level, int install_state)
{
    return MsiConfigureProductExW(product_code, level, install_state, NULL);
}

guint MsiConfigureFeatureW(const uint16_t *product_code, const uint16_t *feature_name, int install_state)
{
    char *product = standin_utf8(product_code), *feature = standin_utf8(feature_name);
    lock_state();
    guint rc = busy() ? ERROR_INSTALL_ALREADY_RUNNING : !installed(product) ? ERROR_UNKNOWN_PRODUCT : ERROR_SUCCESS;
    if (!rc) {
        LibmsiDatabase *db = open_package(get(product, "LocalPackage"));
        char *found = db && feature ? query_value(db, "SELECT `Feature` FROM `Feature` WHERE `Feature` = ?", feature) : NULL;
        rc = !db ? ERROR_INSTALL_SOURCE_ABSENT : !found ? ERROR_UNKNOWN_FEATURE : ERROR_SUCCESS;
        if (found) {
            char *key = g_strconcat("Feature:", feature, NULL), *value = g_strdup_printf("%d", install_state);
            set(product, key, value);
            g_free(key);
            g_free(value);
        }
        g_free(found);
        if (db)
            g_object_unref(db);
    }
    unlock_state(!rc, rc);
    trace("MsiConfigureFeatureW(\"%s\", \"%s\", %d) returned %u", product, feature, install_state, rc);
    g_free(product);
    g_free(feature);
    return rc;
}

guint MsiGetProductInfoW(const uint16_t *product_code, const uint16_t *property, uint16_t *buffer, guint *length)
{
    char *product = standin_utf8(product_code), *name = standin_utf8(property);
    lock_state();
    const char *value = NULL;
    guint rc = !product || !name || (buffer && !length) ? ERROR_INVALID_PARAMETER
        : !installed(product) ? ERROR_UNKNOWN_PRODUCT
        : !(value = get(product, name)) ? ERROR_UNKNOWN_PROPERTY : ERROR_SUCCESS;
    if (value) {
        glong count = 0;
        gunichar2 *wide = g_utf8_to_utf16(value, -1, NULL, &count, NULL);
        if (buffer && *length > (guint)count) {
            memcpy(buffer, wide, (count + 1) * sizeof *wide);
        } else if (buffer) {
            rc = ERROR_MORE_DATA;
            if (*length) {
                memcpy(buffer, wide, (*length - 1) * sizeof *wide);
                buffer[*length - 1] = 0;
            }
        }
        if (length)
            *length = count;
        g_free(wide);
    }
    unlock_state(FALSE, rc);
    trace("MsiGetProductInfoW(\"%s\", \"%s\") returned %u", product, name, rc);
    g_free(product);
    g_free(name);
    return rc;
}

guint MsiApplyPatchW(const uint16_t *patch_package, const uint16_t *install_package, guint type, const uint16_t *command_line)
{
    char *patch = standin_path(standin_utf8(patch_package)), *product = standin_utf8(install_package);
    char *command = standin_utf8(command_line), *code = NULL;
    char **pairs = parse_command_line(command);
    lock_state();
    guint rc = type != INSTALLTYPE_SINGLE_INSTANCE ? ERROR_INVALID_PARAMETER
        : busy() ? ERROR_INSTALL_ALREADY_RUNNING
        : !installed(product) ? ERROR_UNKNOWN_PRODUCT : patch_code(patch, &code);
    if (!rc) {
        char *key = g_strconcat("Patch:", code, NULL);
        set(product, key, patch);
        g_free(key);
        rc = done(pairs);
    }
    unlock_state(code != NULL, rc);
    trace("MsiApplyPatchW(\"%s\", \"%s\", %u, \"%s\") returned %u", patch, product, type, command ? command : "", rc);
    g_free(patch);
    g_free(product);
    g_free(command);
    g_free(code);
    g_strfreev(pairs);
    return rc;
}

guint MsiRemovePatchesW(const uint16_t *patch_list, const uint16_t *product_code, guint type, const uint16_t *property_list)
{
    char *list = standin_utf8(patch_list), *product = standin_utf8(product_code), *command = standin_utf8(property_list);
    char **pairs = parse_command_line(command), **items = g_strsplit(list ? list : "", ";", -1);
    GPtrArray *keys = g_ptr_array_new_with_free_func(g_free);
    lock_state();
    guint rc = busy() ? ERROR_INSTALL_ALREADY_RUNNING : !installed(product) ? ERROR_UNKNOWN_PRODUCT : ERROR_SUCCESS;
    for (char **item = items; !rc && *item; item++) {
        char *code = NULL;
        rc = **item == '{' ? (code = g_ascii_strup(*item, -1), ERROR_SUCCESS) : patch_code(standin_path(*item), &code);
        char *key = code ? g_strconcat("Patch:", code, NULL) : NULL;
        if (!rc && !get(product, key))
            rc = ERROR_UNKNOWN_PATCH;
        if (key)
            g_ptr_array_add(keys, key);
        g_free(code);
    }
    if (!rc) {
        for (guint i = 0; i < keys->len; i++)
            set(product, g_ptr_array_index(keys, i), NULL);
        rc = done(pairs);
    }
    unlock_state(rc == ERROR_SUCCESS || rc == ERROR_SUCCESS_REBOOT_REQUIRED, rc);
    trace("MsiRemovePatchesW(\"%s\", \"%s\", %u, \"%s\") returned %u", list, product, type, command ? command : "", rc);
    g_ptr_array_free(keys, TRUE);
    g_strfreev(items);
    g_strfreev(pairs);
    g_free(list);
    g_free(product);
    g_free(command);
    return rc;
}

guint MsiCloseAllHandles(void)
{
    /* Every package handle is closed within the call that opened it. */
    trace("MsiCloseAllHandles() returned 0");
    return 0;
}
