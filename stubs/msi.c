/* Stand-in for msi.dll: the one export the custom actions call, MsiEnumRelatedProducts. The
 * installed products are read from the text file named by MSI_PRODUCTS, one
 * "{UpgradeCode} {ProductCode}" a line. Strings arrive as UTF-8. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_MORE_ITEMS 259

static int is_braced_guid(const char *s)
{
    if (s == NULL || strlen(s) != 38 || s[0] != '{' || s[37] != '}')
        return 0;
    for (int i = 1; i < 37; i++) {
        if (i == 9 || i == 14 || i == 19 || i == 24) {
            if (s[i] != '-')
                return 0;
        } else if (!isxdigit((unsigned char)s[i])) {
            return 0;
        }
    }
    return 1;
}

unsigned int MsiEnumRelatedProducts(const char *upgradeCode, unsigned int reserved,
                                    unsigned int productIndex, char *productBuf)
{
    (void)reserved;
    if (!is_braced_guid(upgradeCode) || productBuf == NULL)
        return ERROR_INVALID_PARAMETER;

    const char *list = getenv("MSI_PRODUCTS");
    FILE *f = list ? fopen(list, "r") : NULL;
    if (f == NULL)
        return ERROR_NO_MORE_ITEMS;

    char line[256], upgrade[64], product[64];
    unsigned int found = 0, result = ERROR_NO_MORE_ITEMS;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%63s %63s", upgrade, product) != 2 || !is_braced_guid(product))
            continue;
        if (strcasecmp(upgrade, upgradeCode) == 0 && found++ == productIndex) {
            strcpy(productBuf, product);
            result = ERROR_SUCCESS;
            break;
        }
    }
    fclose(f);
    return result;
}
