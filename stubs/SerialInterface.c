/*
 * Stand-in for SerialInterface.dll, the card terminal vendor's native library
 * that Evletor drives. It is no terminal: eftPOS_Request checks the request
 * as the result table in Evletor/src/Evletor.cs describes and answers a sale
 * from it; Active() says whether another process is inside eftPOS_Request, which
 * holds a lock on a file in the temporary folder meanwhile.
 * Built by Evletor/Evletor.csproj as libSerialInterface.so beside Evletor.exe.
 */
#include <ctype.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

#define MAXSIZE 256
#define LOCKFILE "/tmp/SerialInterface.lock"

typedef struct
{
    const char *ExternalReferenceNumber;
    const char *TransactionType;
    const char *OriginalTransactionAmount;
    const char *TipAmount;
    const char *Installments;
    const char *ComPort;
    int BaudRate;
    int TimerA;
    int TimerC;
    const char *SchemeType;
    const char *PrintReceipt;
    const char *AskForCard;
} REQUESTSTRUCTURE;

typedef struct
{
    char ExternalReferenceNumber[MAXSIZE], TransactionType[MAXSIZE], ResponseCode[MAXSIZE],
        HostBasedResponseCode[MAXSIZE], BatchNumber[MAXSIZE], TransactionID[MAXSIZE], TimeStamp[MAXSIZE],
        AuthorizationID[MAXSIZE], AcquiringBankID[MAXSIZE], AcquiringBankName[MAXSIZE], PAN[MAXSIZE];
    char rest[24][MAXSIZE];
} REPLYSTRUCTURE;

static int digits(const char *s, size_t n)
{
    if (s == NULL || strlen(s) != n)
        return 0;
    for (; *s; s++)
        if (!isdigit((unsigned char)*s))
            return 0;
    return 1;
}

static int one_of(const char *s, const char *allowed)
{
    return s != NULL && strlen(s) == 1 && strchr(allowed, s[0]) != NULL;
}

static unsigned check(const REQUESTSTRUCTURE *r)
{
    const char *ern = r->ExternalReferenceNumber;
    if (ern == NULL || strspn(ern, " ") == strlen(ern))
        return 0x3E9;
    if (strlen(ern) > 30)
        return 0x3E8;
    if (r->TransactionType == NULL || strlen(r->TransactionType) != 1)
        return 0x3EA;
    if (!digits(r->OriginalTransactionAmount, 12))
        return 0x3EB;
    if (!digits(r->TipAmount, 12))
        return 0x3EC;
    if (!digits(r->Installments, 4))
        return 0x3ED;
    if (atoll(r->OriginalTransactionAmount) <= 0)
        return 0x3F0;
    if (strcmp(r->TransactionType, "1") == 0 && atoll(r->TipAmount) != 0)
        return 0x3F1;
    if (!one_of(r->SchemeType, "012"))
        return 0x3F5;
    if (!one_of(r->PrintReceipt, "YN"))
        return 0x3F7;
    if (!one_of(r->AskForCard, "012"))
        return 0x3F8;
    return 0;
}

int Active(void)
{
    int busy, fd = open(LOCKFILE, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return 0;
    busy = flock(fd, LOCK_EX | LOCK_NB) != 0;
    close(fd);
    return busy;
}

unsigned eftPOS_Request(const REQUESTSTRUCTURE *req, REPLYSTRUCTURE *rep)
{
    unsigned result;
    unsigned long sum = 0;
    const char *p;
    time_t now = time(NULL);
    int fd = open(LOCKFILE, O_RDWR | O_CREAT, 0666);
    if (fd < 0 || flock(fd, LOCK_EX | LOCK_NB) != 0)
    {
        if (fd >= 0)
            close(fd);
        return 0x7D4;
    }
    memset(rep, 0, sizeof *rep);
    result = check(req);
    if (result == 0)
    {
        for (p = req->ExternalReferenceNumber; *p; p++)
            sum = sum * 31 + (unsigned char)*p;
        sum = (sum + (unsigned long)atoll(req->OriginalTransactionAmount)) % 1000000;
        snprintf(rep->ExternalReferenceNumber, MAXSIZE, "%s", req->ExternalReferenceNumber);
        snprintf(rep->TransactionType, MAXSIZE, "%s", req->TransactionType);
        snprintf(rep->ResponseCode, MAXSIZE, "00");
        snprintf(rep->HostBasedResponseCode, MAXSIZE, "00");
        snprintf(rep->BatchNumber, MAXSIZE, "000001");
        snprintf(rep->TransactionID, MAXSIZE, "%06lu", (unsigned long)(now % 1000000));
        strftime(rep->TimeStamp, MAXSIZE, "%Y%m%d%H%M%S", localtime(&now));
        snprintf(rep->AuthorizationID, MAXSIZE, "%06lu", sum);
        snprintf(rep->AcquiringBankID, MAXSIZE, "0001");
        snprintf(rep->AcquiringBankName, MAXSIZE, "STAND-IN BANK");
        snprintf(rep->PAN, MAXSIZE, "************%04lu", sum % 10000);
    }
    flock(fd, LOCK_UN);
    close(fd);
    return result;
}
