/* Stand-in for the TMIA C&C engine (TMIA.dll; see README "Stand-ins"). A pattern is the text file
 * cnc_pattern.txt in the pattern folder: an optional first line "#version <major>.<minor>.<build>",
 * then "key<TAB>json" lines. Initial/import copy it into the DB folder (cnc.db); open loads it;
 * lookup returns the key's JSON (1), TMIA_ERR_DB_REC_NOT_FOUND (-101) when it is not there, or
 * TMIA_ERR_DB_INVALID_KEY_FORMAT (-105) for an empty key or an e-mail key without '@'. Importing the
 * version already open is TMIA_ERR_PTN_NO_NEED_UPDATE (-304). Built as ProductData/TMIA/TMIA.dll. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define TMIA_SUCCESS 1
#define TMIA_ERR_COMM_INVALID_PARAM -1
#define TMIA_ERR_COMM_FILE_OPEN_FAILED -2
#define TMIA_ERR_COMM_BUFFER_TOO_SMALL -11
#define TMIA_ERR_DB_REC_NOT_FOUND -101
#define TMIA_ERR_DB_INVALID_KEY_FORMAT -105
#define TMIA_ERR_PTN_NO_VALID_PATTERN -303
#define TMIA_ERR_PTN_NO_NEED_UPDATE -304
#define TMIA_kEMail 1

typedef int (*log_func)(int level, const char *func, const char *file, unsigned line, const char *module, int err, const char *msg, unsigned len);
typedef int (*log_check)(int level);

typedef struct { char *key; char *json; } record;
typedef struct { char dir[4096]; char version[64]; record *records; int count; } cncdb;

static log_func s_log;
static log_check s_check;
static int s_enabled;

static void say(int level, const char *msg)
{
    if (s_enabled && s_log && (!s_check || s_check(level))) s_log(level, "tmia", __FILE__, __LINE__, "TMIA", 0, msg, (unsigned)strlen(msg));
}

static void unix_path(char *out, size_t size, const char *dir, const char *name)
{
    char *p;
    snprintf(out, size, "%s/%s", dir, name);
    for (p = out; *p; p++) if (*p == '\\') *p = '/';
}

static int copy_pattern(const char *ptn_dir, const char *db_dir)
{
    char from[4096], to[4096], buf[65536];
    size_t n;
    FILE *in, *out;
    unix_path(from, sizeof from, ptn_dir, "cnc_pattern.txt");
    unix_path(to, sizeof to, db_dir, "cnc.db");
    if (!(in = fopen(from, "rb"))) return TMIA_ERR_PTN_NO_VALID_PATTERN;
    if (!(out = fopen(to, "wb"))) { fclose(in); return TMIA_ERR_COMM_FILE_OPEN_FAILED; }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, n, out);
    fclose(in);
    fclose(out);
    return TMIA_SUCCESS;
}

static void pattern_version(const char *file, char *version, size_t size)
{
    char line[256];
    FILE *f = fopen(file, "r");
    snprintf(version, size, "0.0.0");
    if (f && fgets(line, sizeof line, f) && strncmp(line, "#version ", 9) == 0) {
        line[strcspn(line, "\r\n")] = 0;
        snprintf(version, size, "%s", line + 9);
    }
    if (f) fclose(f);
}

static void unload(cncdb *db)
{
    int i;
    for (i = 0; i < db->count; i++) { free(db->records[i].key); free(db->records[i].json); }
    free(db->records);
    db->records = NULL;
    db->count = 0;
}

static int load(cncdb *db)
{
    char file[4096], *line = NULL;
    size_t cap = 0;
    ssize_t len;
    FILE *f;
    unix_path(file, sizeof file, db->dir, "cnc.db");
    if (!(f = fopen(file, "r"))) return TMIA_ERR_COMM_FILE_OPEN_FAILED;
    unload(db);
    pattern_version(file, db->version, sizeof db->version);
    while ((len = getline(&line, &cap, f)) > 0) {
        char *tab;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || !(tab = strchr(line, '\t'))) continue;
        *tab = 0;
        db->records = realloc(db->records, sizeof(record) * (db->count + 1));
        db->records[db->count].key = strdup(line);
        db->records[db->count].json = strdup(tab + 1);
        db->count++;
    }
    free(line);
    fclose(f);
    return TMIA_SUCCESS;
}

static int create_options(void **options) { *options = calloc(1, 16); return TMIA_SUCCESS; }
int TMIA_createCnCDBOpenOptions(void **options) { return create_options(options); }
int TMIA_createCnCDBImportOptions(void **options) { return create_options(options); }
int TMIA_createCnCDBLookupOptions(void **options) { return create_options(options); }
void TMIA_destroyCnCDBOpenOptions(void *options) { free(options); }
void TMIA_destroyCnCDBImportOptions(void *options) { free(options); }
void TMIA_destroyCnCDBLookupOptions(void *options) { free(options); }

int TMIA_initialCnCDBPtn(void *import_options, const char *ptn_dir, const char *db_dir)
{
    say(1, "initial pattern");
    return copy_pattern(ptn_dir, db_dir);
}

int TMIA_openCnCDB(void **db, void *open_options, const char *db_dir)
{
    cncdb *d = calloc(1, sizeof(cncdb));
    int ret;
    snprintf(d->dir, sizeof d->dir, "%s", db_dir);
    if ((ret = load(d)) != TMIA_SUCCESS) { free(d); return ret; }
    *db = d;
    return TMIA_SUCCESS;
}

void TMIA_closeCnCDB(void *db)
{
    if (db) { unload(db); free(db); }
}

int TMIA_importCnCDB(void *db, void *import_options, const char *ptn_dir)
{
    cncdb *d = db;
    char from[4096], version[64];
    int ret;
    if (!d) return TMIA_ERR_COMM_INVALID_PARAM;
    unix_path(from, sizeof from, ptn_dir, "cnc_pattern.txt");
    pattern_version(from, version, sizeof version);
    if (strcmp(version, d->version) == 0) return TMIA_ERR_PTN_NO_NEED_UPDATE;
    if ((ret = copy_pattern(ptn_dir, d->dir)) != TMIA_SUCCESS) return ret;
    say(1, "pattern imported");
    return load(d);
}

int TMIA_lookupCnCDB(void *db, void *lookup_options, int type, const char *key, unsigned keylen, char *value, unsigned valuelen, unsigned *retlen)
{
    cncdb *d = db;
    int i;
    if (!d || !key || !*key || (type == TMIA_kEMail && !strchr(key, '@'))) return TMIA_ERR_DB_INVALID_KEY_FORMAT;
    for (i = 0; i < d->count; i++) {
        if (strcasecmp(d->records[i].key, key) == 0) {
            unsigned need = (unsigned)strlen(d->records[i].json) + 1;
            *retlen = need;
            if (need > valuelen) return TMIA_ERR_COMM_BUFFER_TOO_SMALL;
            memcpy(value, d->records[i].json, need);
            return TMIA_SUCCESS;
        }
    }
    return TMIA_ERR_DB_REC_NOT_FOUND;
}

int TMIA_getEngineVersion(unsigned *major, unsigned *minor, unsigned *build)
{
    *major = 1; *minor = 0; *build = 1000;
    return TMIA_SUCCESS;
}

int TMIA_getCnCDBPtnVersion(void *db, unsigned *format, unsigned *major, unsigned *minor)
{
    cncdb *d = db;
    if (!d) return TMIA_ERR_COMM_INVALID_PARAM;
    *format = 0; *major = 0; *minor = 0;
    sscanf(d->version, "%u.%u.%u", format, major, minor);
    return TMIA_SUCCESS;
}

int TMIA_initLog(int enable, log_func log, log_check check)
{
    s_enabled = enable; s_log = log; s_check = check;
    return TMIA_SUCCESS;
}

int TMIA_enableLog(int enable)
{
    s_enabled = enable;
    return TMIA_SUCCESS;
}
