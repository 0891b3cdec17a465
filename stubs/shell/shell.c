/*
 * Windows shell stand-in for running DRABETRO under Mono on Linux. It is not the product's code.
 * It answers the three calls AccountProtocol imports: GetCurrentPackageFullName (kernel32: never
 * packaged), SHChangeNotify (shell32: no association cache to flush) and AssocQueryStringW (shlwapi:
 * a URL scheme's open command, its executable and its DDE application, read from the registry Mono
 * keeps as XML under $HOME/.mono/registry/CurrentUser, key names lower-cased).
 * Built as libshlwapi.so, libshell32.so and libkernel32.so by stubs/drabetro.sh.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0u
#define S_FALSE 1u
#define E_POINTER 0x80004003u
#define E_INVALIDARG 0x80070057u
#define E_NO_ASSOCIATION 0x80070483u
#define APPMODEL_ERROR_NO_PACKAGE 15700
#define ASSOCSTR_COMMAND 1u
#define ASSOCSTR_EXECUTABLE 2u
#define ASSOCSTR_DDEAPPLICATION 9u

int32_t GetCurrentPackageFullName(uint32_t *length, uint16_t *name)
{
    (void)length;
    (void)name;
    return APPMODEL_ERROR_NO_PACKAGE;
}

void SHChangeNotify(uint32_t event, uint32_t flags, void *first, void *second)
{
    (void)event;
    (void)flags;
    (void)first;
    (void)second;
}

static char *read_file(const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    size_t size = 0, capacity = 4096;
    char *text = malloc(capacity);
    size_t count;
    while (text && (count = fread(text + size, 1, capacity - size - 1, file)) > 0) {
        size += count;
        if (capacity - size < 2) text = realloc(text, capacity *= 2);
    }
    fclose(file);
    if (text) text[size] = 0;
    return text;
}

/* Writes code as UTF-8 at out and returns the position after it. */
static char *put_utf8(char *out, uint32_t code)
{
    if (code < 0x80) *out++ = (char)code;
    else if (code < 0x800) { *out++ = (char)(0xC0 | code >> 6); *out++ = (char)(0x80 | (code & 0x3F)); }
    else if (code < 0x10000) { *out++ = (char)(0xE0 | code >> 12); *out++ = (char)(0x80 | (code >> 6 & 0x3F)); *out++ = (char)(0x80 | (code & 0x3F)); }
    else { *out++ = (char)(0xF0 | code >> 18); *out++ = (char)(0x80 | (code >> 12 & 0x3F)); *out++ = (char)(0x80 | (code >> 6 & 0x3F)); *out++ = (char)(0x80 | (code & 0x3F)); }
    return out;
}

/* Decodes the five XML entities and numeric character references of text[0..length) into a new string. */
static char *xml_text(const char *text, size_t length)
{
    static const char *names[] = { "&quot;", "\"", "&apos;", "'", "&lt;", "<", "&gt;", ">", "&amp;", "&" };
    char *result = malloc(length * 4 + 1), *out = result;
    for (size_t i = 0; i < length;) {
        size_t j;
        for (j = 0; j < 10; j += 2) {
            size_t n = strlen(names[j]);
            if (i + n <= length && strncmp(text + i, names[j], n) == 0) { *out++ = names[j + 1][0]; i += n; break; }
        }
        if (j < 10) continue;
        if (text[i] == '&' && i + 2 < length && text[i + 1] == '#') {
            char *end;
            unsigned long code = text[i + 2] == 'x' ? strtoul(text + i + 3, &end, 16) : strtoul(text + i + 2, &end, 10);
            if (*end == ';') {
                out = put_utf8(out, (uint32_t)code);
                i = (size_t)(end - text) + 1;
                continue;
            }
        }
        *out++ = text[i++];
    }
    *out = 0;
    return result;
}

/* The attribute's decoded value inside the start tag tag[0..length), or NULL. */
static char *attribute(const char *tag, size_t length, const char *name)
{
    size_t n = strlen(name);
    for (size_t i = 0; i + n + 2 <= length; i++) {
        if ((i == 0 || isspace((unsigned char)tag[i - 1])) && strncmp(tag + i, name, n) == 0 && tag[i + n] == '=' && tag[i + n + 1] == '"') {
            const char *start = tag + i + n + 2, *end = memchr(start, '"', length - (size_t)(start - tag));
            return end ? xml_text(start, (size_t)(end - start)) : NULL;
        }
    }
    return NULL;
}

/* A string value of a CurrentUser key, as UTF-8, or NULL when the key or value is missing. */
static char *registry_value(const char *key, const char *name)
{
    const char *home = getenv("HOME");
    if (!home) return NULL;
    size_t size = strlen(home) + strlen(key) + 64;
    char *path = malloc(size), *p;
    int prefix = snprintf(path, size, "%s/.mono/registry/CurrentUser/", home);
    for (p = path + prefix; *key; key++) *p++ = *key == '\\' ? '/' : (char)tolower((unsigned char)*key);
    strcpy(p, "/values.xml");
    char *xml = read_file(path), *result = NULL;
    free(path);
    if (!xml) return NULL;
    for (char *tag = strstr(xml, "<value"); tag && !result; tag = strstr(tag + 1, "<value")) {
        char *close = strchr(tag, '>');
        if (!close) break;
        size_t length = (size_t)(close - tag);
        char *value_name = attribute(tag, length, "name"), *type = attribute(tag, length, "type");
        if (value_name && type && strcasecmp(value_name, name) == 0 && (strcmp(type, "string") == 0 || strcmp(type, "expand") == 0)) {
            char *end = close[-1] == '/' ? close : strstr(close, "</value>");
            result = end == close ? xml_text("", 0) : end ? xml_text(close + 1, (size_t)(end - close - 1)) : NULL;
        }
        free(value_name);
        free(type);
    }
    free(xml);
    return result;
}

static char *from_utf16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t code = text[i];
        if (code >= 0xD800 && code < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            code = 0x10000 + ((code - 0xD800) << 10) + (text[++i] - 0xDC00);
        out = put_utf8(out, code);
    }
    *out = 0;
    return result;
}

/* Writes UTF-8 text as UTF-16 into output (when given) and returns the units written, terminator excluded. */
static uint32_t to_utf16(const char *text, uint16_t *output)
{
    uint32_t count = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        uint32_t code = *s++;
        int extra = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        code &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        while (extra-- > 0 && (*s & 0xC0) == 0x80) code = code << 6 | (*s++ & 0x3F);
        if (code >= 0x10000) {
            if (output) { output[count] = (uint16_t)(0xD800 + ((code - 0x10000) >> 10)); output[count + 1] = (uint16_t)(0xDC00 + ((code - 0x10000) & 0x3FF)); }
            count += 2;
        } else {
            if (output) output[count] = (uint16_t)code;
            count++;
        }
    }
    return count;
}

/* The scheme's class key: the UserChoice ProgId when the user picked one, else the scheme's own key. */
static char *class_key(const char *scheme)
{
    size_t size = strlen(scheme) + 128;
    char *choice = malloc(size);
    snprintf(choice, size, "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\%s\\UserChoice", scheme);
    char *progid = registry_value(choice, "ProgId");
    free(choice);
    const char *name = progid && *progid ? progid : scheme;
    char *key = malloc(strlen(name) + 32);
    sprintf(key, "Software\\Classes\\%s", name);
    free(progid);
    return key;
}

uint32_t AssocQueryStringW(uint32_t flags, uint32_t kind, const uint16_t *association, const uint16_t *extra, uint16_t *output, uint32_t *length)
{
    (void)flags;
    if (!association || !length) return E_INVALIDARG;
    char *scheme = from_utf16(association), *verb = extra ? from_utf16(extra) : strdup("open");
    char *key = class_key(scheme);
    char *path = malloc(strlen(key) + strlen(verb) + 64), *value = NULL;
    if (kind == ASSOCSTR_COMMAND || kind == ASSOCSTR_EXECUTABLE) {
        sprintf(path, "%s\\shell\\%s\\command", key, verb);
        value = registry_value(path, "");
        if (value && kind == ASSOCSTR_EXECUTABLE) {
            char *start = value + (value[0] == '"'), *end = strchr(start, value[0] == '"' ? '"' : ' ');
            if (end) *end = 0;
            memmove(value, start, strlen(start) + 1);
        }
    } else if (kind == ASSOCSTR_DDEAPPLICATION) {
        sprintf(path, "%s\\shell\\%s\\ddeexec\\application", key, verb);
        value = registry_value(path, "");
    }
    free(scheme);
    free(verb);
    free(key);
    free(path);
    if (!value) return E_NO_ASSOCIATION;
    uint32_t needed = to_utf16(value, NULL) + 1, result;
    if (!output) result = S_FALSE;
    else if (*length < needed) result = E_POINTER;
    else {
        output[to_utf16(value, output)] = 0;
        result = S_OK;
    }
    *length = needed;
    free(value);
    return result;
}
