/*
 * Stand-in for EcrDll.dll, the card terminal vendor's native library that
 * Drasaren drives. It is no terminal: it keeps whether an init came before
 * in this process, and answers a sale from the request it is given.
 * Mono passes each `ref StringBuilder` as a pointer to the buffer pointer
 * (char **); a response buffer holds the length Command.InitialiseFields gives it.
 * Built by Drasaren/Drasaren.csproj as libEcrDll.so beside Drasaren.exe.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int initialised;

static void put(char **dst, size_t len, const char *src)
{
    size_t n = strlen(src);
    if (dst == NULL || *dst == NULL)
        return;
    if (n > len)
        n = len;
    memcpy(*dst, src, n);
    if (n < len)
        (*dst)[n] = '\0';
}

static const char *text(char **s)
{
    return (s != NULL && *s != NULL) ? *s : "";
}

void init10(char **host, int port, int flag)
{
    initialised = 1;
}

void fullInit10(char **host, int port, int flag, char **logDir)
{
    initialised = 1;
}

void comInit10(char **port, int speed, int parity, int stopBits, int byteSize, int flag, char **logDir)
{
    initialised = 1;
}

void destroy(void)
{
    initialised = 0;
}

int sale10(char **sessionId, char **msgType, char **msgCode, char **uniqueTxnId, char **amount, int amountLen,
           char **msgOpt, char **roomNumber, char **checkoutDate, char **agreementNum, char **agreementDate,
           char **organizationCode, char **tlvData, int tlvDataLen, char **sessionIdResp, char **msgTypeResp,
           char **msgCodeResp, char **respCodeResp, char **respMessageResp, char **cardTypeResp, char **accNumResp,
           char **refNumResp, char **authCodeResp, char **batchNumResp, char **amountResp, char **msgOptResp,
           char **tipAmountResp, char **foreignAmountResp, char **foreignCurrencyCodeResp,
           char **exchangeRateInclMarkupResp, char **dccMarkupPercentageResp, char **dccExchangeDateOfRatetResp,
           char **eftTidResp, char **tlvDataResp)
{
    char buf[32];
    unsigned long txn = strtoul(text(uniqueTxnId), NULL, 10);

    put(sessionIdResp, 6, text(sessionId));
    put(msgCodeResp, 2, text(msgCode));
    if (!initialised)
    {
        put(msgTypeResp, 3, "210");
        put(respCodeResp, 2, "96");
        put(respMessageResp, 60, "TERMINAL NOT INITIALISED");
        return 0;
    }
    snprintf(buf, sizeof buf, "%d", atoi(text(msgType)) + 10);
    put(msgTypeResp, 3, buf);
    put(respCodeResp, 2, "00");
    put(respMessageResp, 60, "APPROVED");
    put(cardTypeResp, 16, "VISA");
    put(accNumResp, 23, "************0000");
    snprintf(buf, sizeof buf, "%06lu", (txn * 7919 + 17) % 1000000);
    put(refNumResp, 6, buf);
    snprintf(buf, sizeof buf, "A%05lu", txn % 100000);
    put(authCodeResp, 6, buf);
    put(batchNumResp, 6, "000001");
    put(amountResp, 13, text(amount));
    put(msgOptResp, 4, text(msgOpt));
    put(eftTidResp, 12, "00000001");
    return 1;
}
