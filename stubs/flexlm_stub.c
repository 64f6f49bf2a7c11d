/*
 * Stand-in for the native licensing library and its licence server, which can't be had here.
 * The build compiles it into the shared library that Security embeds as License40.x64.dummy.dll.
 * It exports the entry points named in src/FlexlmNative/FlexlmNativeMethods.cs and never grants
 * a check-out: a missing licence file gives -87, any other licence gives -3.
 */
#define perror libc_perror
#include <stdio.h>
#undef perror
#include <stdlib.h>
#include <string.h>

#define LM_NOFILE (-87)
#define LM_NOFEATURE (-3)
#define LM_FEATURE_NOT_BORROWED (-100)

typedef struct attr
{
    int key;
    int value;
    char *text;
    struct attr *next;
} attr;

typedef struct job
{
    char *license_path;
    char *error;
    char *borrowed;
    attr *attrs;
} job;

static char *copy(const char *text)
{
    return strdup(text ? text : "");
}

/* Replaces the job's error text with the given lines joined by "\r\n"; a line may be the old text. */
static void set_error(job *j, const char **lines, int count)
{
    size_t size = 1;
    for (int i = 0; i < count; i++)
        size += strlen(lines[i]) + 2;
    char *text = malloc(size);
    text[0] = '\0';
    for (int i = 0; i < count; i++)
    {
        if (i > 0)
            strcat(text, "\r\n");
        strcat(text, lines[i]);
    }
    free(j->error);
    j->error = text;
}

static char *format(const char *label, const char *value)
{
    char *line = malloc(strlen(label) + strlen(value ? value : "") + 1);
    strcpy(line, label);
    strcat(line, value ? value : "");
    return line;
}

static attr *find_attr(job *j, int key, int create)
{
    for (attr *a = j->attrs; a; a = a->next)
        if (a->key == key)
            return a;
    if (!create)
        return NULL;
    attr *a = calloc(1, sizeof(attr));
    a->key = key;
    a->next = j->attrs;
    j->attrs = a;
    return a;
}

int new_job(void **handle, const char *license_path)
{
    job *j = calloc(1, sizeof(job));
    j->license_path = copy(license_path);
    j->borrowed = copy("");
    *handle = j;
    return 0;
}

void free_job(void *handle)
{
    job *j = handle;
    while (j->attrs)
    {
        attr *next = j->attrs->next;
        free(j->attrs->text);
        free(j->attrs);
        j->attrs = next;
    }
    free(j->license_path);
    free(j->error);
    free(j->borrowed);
    free(j);
}

int checkout(void *handle, const char *feature, const char *version, int count, int flag)
{
    job *j = handle;
    int code = LM_NOFEATURE;
    const char *reason = "You're not licensed to run the requested product";
    FILE *file = fopen(j->license_path, "r");
    if (file)
        fclose(file);
    else
    {
        code = LM_NOFILE;
        reason = "License file cannot be found";
    }
    char trace[64];
    snprintf(trace, sizeof trace, "process->RAW_JOB: checkout count %d flag %d status %d", count, flag, code);
    char *feature_line = format("Feature: ", feature);
    char *version_line = format("Version: ", version);
    char *path_line = format("License path: ", j->license_path);
    const char *lines[] = { reason, feature_line, version_line, path_line, trace };
    set_error(j, lines, 5);
    free(feature_line);
    free(version_line);
    free(path_line);
    return code;
}

void checkin(void *handle, const char *feature, int keep)
{
    job *j = handle;
    char *line = format("FEATURE_REMOVE ", feature);
    if (j->error && j->error[0])
    {
        const char *lines[] = { j->error, line };
        set_error(j, lines, 2);
    }
    else
    {
        const char *lines[] = { line };
        set_error(j, lines, 1);
    }
    free(line);
}

void set_attr_int(void *handle, int key, int value)
{
    find_attr(handle, key, 1)->value = value;
}

int get_attr_int(void *handle, int key)
{
    attr *a = find_attr(handle, key, 0);
    return a ? a->value : 0;
}

int set_attr_char(void *handle, int key, const char *value)
{
    attr *a = find_attr(handle, key, 1);
    free(a->text);
    a->text = copy(value);
    return 0;
}

const char *get_attr_char(void *handle, int key)
{
    attr *a = find_attr(handle, key, 0);
    return a && a->text ? a->text : "";
}

int lc_borrow_return(void *handle, const char *feature, const char *display)
{
    char *feature_line = format("Feature: ", feature);
    char *display_line = format("Display: ", display);
    const char *lines[] = { "Feature was not borrowed", feature_line, display_line };
    set_error(handle, lines, 3);
    free(feature_line);
    free(display_line);
    return LM_FEATURE_NOT_BORROWED;
}

const char *errstring(void *handle)
{
    job *j = handle;
    return j->error ? j->error : "";
}

void perror(void *handle, const char *text)
{
    fprintf(stderr, "%s: %s\n", text ? text : "", errstring(handle));
}

char *get_borrow_state(void *handle)
{
    return copy(((job *)handle)->borrowed);
}

void free_borrow_state(char *buffer)
{
    free(buffer);
}
