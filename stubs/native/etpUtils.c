/* Stand-in for etpUtilsDLL.dll: EncryptToken and DecryptToken as a reversible encoding (each byte
 * XOR 0x5A, written as two hex digits), returning new strings that DeleteString frees. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TOKEN_KEY 0x5A

char *EncryptToken(const char *data)
{
    if (data == NULL)
        return NULL;
    size_t length = strlen(data);
    char *encrypted = malloc(2 * length + 1);
    for (size_t i = 0; i < length; i++)
        sprintf(encrypted + 2 * i, "%02x", (unsigned char)data[i] ^ TOKEN_KEY);
    encrypted[2 * length] = '\0';
    return encrypted;
}

/* Text that is not an encrypted token gives the empty string. */
char *DecryptToken(const char *data)
{
    if (data == NULL)
        return NULL;
    size_t length = strlen(data) / 2;
    char *decrypted = malloc(length + 1);
    for (size_t i = 0; i < length; i++) {
        unsigned int byte;
        if (sscanf(data + 2 * i, "%2x", &byte) != 1) {
            length = 0;
            break;
        }
        decrypted[i] = (char)(byte ^ TOKEN_KEY);
    }
    decrypted[length] = '\0';
    return decrypted;
}

void DeleteString(char *str)
{
    free(str);
}
