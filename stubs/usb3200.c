/* Stand-in for the card's driver library USB3200.DLL: simulated cards, one unless
   USB3200_STUB_CARDS gives another count, whose analog inputs carry the DC levels given in
   USB3200_STUB_AI (volts, comma-separated, channel 0 first; the others carry 0 V). */
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

#define AI_CHANNELS 8
#define DIO_CHANNELS 4
#define CTR_CHANNELS 2
#define RESOLUTION 16
#define CODE_COUNT (1 << RESOLUTION)
#define MAX_RATE 500000.0
#define MIN_RATE 1.0
#define CTR_CLOCK_HZ 1000 /* the simulated counter input */
#define ERROR_NO_READABLE_SEGMENTS 0xE00A0001u

typedef struct { uint32_t nChannel, nSampleGain, nRefGround, nReserved0; } AI_CH_PARAM;
typedef struct {
    uint32_t nSampleMode, nPointsPerChan;
    double fSampleRate;
    uint32_t nSampChanCount, nReserved0;
    AI_CH_PARAM CHParam[AI_CHANNELS];
    uint32_t nGroupLoops, nGroupInterval, bDTriggerEn, nDTriggerType, nDTriggerDir;
    uint32_t bATriggerEn, nATriggerType, nATriggerDir, nATrigChannel;
    float fTriggerLevel;
    uint32_t nTriggerSens, nSampleRange, nClockSource, bClockOutput, nReserved1, nReserved2, nReserved3, nReserved4;
} AI_PARAM;
typedef struct {
    uint32_t nChannelCount, nSampRangeCount, nSampGainCount, nCouplingCount, nImpedanceCount, nDepthOfMemory;
    uint32_t nSampResolution, nSampCodeCount, nTrigLvlResolution, nTrigLvlCodeCount, nReserved0, nReserved1;
} AI_MAIN_INFO;
typedef struct { uint32_t nSampleGain, nReserved0; double fAmpFactor; uint32_t nReserved1, nReserved2; } AI_SAMP_GAIN_INFO;
typedef struct {
    uint32_t nSampleRange, nReserved0;
    double fMaxVolt, fMinVolt, fAmplitude, fHalfOfAmp, fCodeWidth;
    uint32_t nPolarity, nReserved1;
} AI_SAMP_RANGE_INFO;
typedef struct { double fMaxRate, fMinRate, fTimerBase; uint32_t nDivideMode, nReserved0, nReserved1, nReserved2; } AI_SAMP_RATE_INFO;
typedef struct {
    uint32_t bSampling, bTriggered, nSampTaskState, nReadableSegments, nMaxReadableSegs, nSampledSegments;
    uint32_t nUsableSegments, nHardOverflowCnt, nSoftOverflowCnt, nTransRate, nReserved0, nReserved1;
} AI_STATUS;
typedef struct { uint32_t nPulseDir, bInitReset, bFullReset, nReserved0, nReserved1, nReserved2; } CTR_PARAM;
typedef struct { uint8_t bOutputEn[DIO_CHANNELS]; uint32_t nReserved0, nReserved1, nReserved2; } DIO_PARAM;

typedef struct {
    uint32_t nPhysIdx, nUserPID;
    AI_PARAM ai, saved; /* ai.nSampChanCount is 0 until USB3200_AI_InitParam */
    int bSaved, bSampling;
    void *hEvent;
    pthread_t sampler;
    uint32_t nSampled, nReadable;
    CTR_PARAM ctr[CTR_CHANNELS];
    int bCounting[CTR_CHANNELS];
    uint32_t nHeld[CTR_CHANNELS];
    double fCountStart[CTR_CHANNELS];
    uint8_t bOutputEn[DIO_CHANNELS], bLevel[DIO_CHANNELS];
} Card;

void *CreateEvent(const char *, int, int, const char *);
void SetEvent(void *);
int CloseHandle(void *);
int _kbhit(void);
int _getch(void);

static Card *cards;
static uint32_t nCards;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t stopped = PTHREAD_COND_INITIALIZER;
static const double fRangeMax[] = { 10, 5, 2.5, 10 }, fRangeMin[] = { -10, -5, -2.5, 0 };

static double Now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void PlugCards(void)
{
    const char *s = getenv("USB3200_STUB_CARDS");
    uint32_t i;
    if (cards) return;
    nCards = s ? strtoul(s, NULL, 10) : 1;
    cards = calloc(nCards + 1, sizeof *cards);
    for (i = 0; i < nCards; i++) cards[i].nPhysIdx = i;
}

/* ---- Device ---- */

uint32_t USB3200_DEV_GetCount(void) { PlugCards(); return nCards; }

void *USB3200_DEV_Create(uint32_t nDeviceIdx, int bUsePhysIdx)
{
    uint32_t i;
    PlugCards();
    for (i = 0; i < nCards; i++)
        if (bUsePhysIdx ? cards[i].nPhysIdx == nDeviceIdx : i == nDeviceIdx) return &cards[i];
    return (void *)-1;
}

int USB3200_DEV_Release(Card *c) { return 1; }
int USB3200_DEV_GetSpeed(Card *c, uint32_t *pSpeed) { *pSpeed = 480; return 1; } /* high speed, Mbit/s */
int USB3200_DEV_GetCurrentIdx(Card *c, uint32_t *pLgcIdx, uint32_t *pPhysIdx)
{
    *pLgcIdx = c - cards;
    *pPhysIdx = c->nPhysIdx;
    return 1;
}
int USB3200_DEV_GetPhysIdx(Card *c, uint32_t *pPhysIdx) { *pPhysIdx = c->nPhysIdx; return 1; }
int USB3200_DEV_SetPhysIdx(Card *c, uint32_t nPhysIdx) { c->nPhysIdx = nPhysIdx; return 1; }
int USB3200_DEV_GetVersion(Card *c, uint32_t *pDllVer, uint32_t *pDriverVer, uint32_t *pFirmwareVer)
{
    *pDllVer = 0x0102;
    *pDriverVer = 0x0201;
    *pFirmwareVer = 0x0300;
    return 1;
}
int USB3200_DEV_GetSerialNum(Card *c, uint32_t *pSerialNum) { *pSerialNum = 32000001 + (c - cards); return 1; }
int USB3200_DEV_GetUserPID(Card *c, uint32_t *pUserPID) { *pUserPID = c->nUserPID; return 1; }
int USB3200_DEV_SetUserPID(Card *c, uint32_t nUserPID) { c->nUserPID = nUserPID; return 1; }

/* ---- AI settings and information ---- */

int USB3200_AI_GetMainInfo(Card *c, AI_MAIN_INFO *p)
{
    memset(p, 0, sizeof *p);
    p->nChannelCount = AI_CHANNELS;
    p->nSampRangeCount = 4;
    p->nSampGainCount = 4;
    p->nCouplingCount = 1;
    p->nImpedanceCount = 1;
    p->nDepthOfMemory = 4096;
    p->nSampResolution = RESOLUTION;
    p->nSampCodeCount = CODE_COUNT;
    return 1;
}

int USB3200_AI_GetRangeInfo(Card *c, uint32_t nChannel, uint32_t nSampleRange, AI_SAMP_RANGE_INFO *p)
{
    if (nChannel >= AI_CHANNELS || nSampleRange > 3) return 0;
    memset(p, 0, sizeof *p);
    p->nSampleRange = nSampleRange;
    p->fMaxVolt = fRangeMax[nSampleRange];
    p->fMinVolt = fRangeMin[nSampleRange];
    p->fAmplitude = p->fMaxVolt - p->fMinVolt;
    p->fHalfOfAmp = p->fAmplitude / 2;
    p->fCodeWidth = p->fAmplitude / CODE_COUNT;
    p->nPolarity = p->fMinVolt < 0 ? 0 : 1; /* bipolar, unipolar */
    return 1;
}

int USB3200_AI_GetGainInfo(Card *c, uint32_t nChannel, uint32_t nSampleGain, AI_SAMP_GAIN_INFO *p)
{
    if (nChannel >= AI_CHANNELS || nSampleGain > 3) return 0;
    memset(p, 0, sizeof *p);
    p->nSampleGain = nSampleGain;
    p->fAmpFactor = 1 << nSampleGain;
    return 1;
}

int USB3200_AI_GetRateInfo(Card *c, AI_SAMP_RATE_INFO *p)
{
    memset(p, 0, sizeof *p);
    p->fMaxRate = MAX_RATE;
    p->fMinRate = MIN_RATE;
    p->fTimerBase = 100e6;
    return 1;
}

int USB3200_AI_VerifyParam(Card *c, AI_PARAM *p)
{
    uint32_t i;
    if (p->nSampleMode > 1 || !p->nPointsPerChan || !(p->fSampleRate >= MIN_RATE && p->fSampleRate <= MAX_RATE)
        || !p->nSampChanCount || p->nSampChanCount > AI_CHANNELS || p->nSampleRange > 3 || p->nClockSource > 1)
        return 0;
    for (i = 0; i < p->nSampChanCount; i++)
        if (p->CHParam[i].nChannel >= AI_CHANNELS || p->CHParam[i].nSampleGain > 3 || p->CHParam[i].nRefGround > 2)
            return 0;
    return 1;
}

int USB3200_AI_ResetParam(Card *c, AI_PARAM *p)
{
    uint32_t i;
    memset(p, 0, sizeof *p);
    p->nPointsPerChan = 1024;
    p->fSampleRate = 10000;
    p->nSampChanCount = AI_CHANNELS;
    for (i = 0; i < AI_CHANNELS; i++) p->CHParam[i].nChannel = i;
    return 1;
}

int USB3200_AI_SaveParam(Card *c, AI_PARAM *p) { c->saved = *p; c->bSaved = 1; return 1; }
int USB3200_AI_LoadParam(Card *c, AI_PARAM *p)
{
    if (!c->bSaved) return USB3200_AI_ResetParam(c, p);
    *p = c->saved;
    return 1;
}

int USB3200_AI_AutoCal(Card *c) { return 1; }

/* ---- AI sampling ---- */

int USB3200_AI_InitParam(Card *c, AI_PARAM *p, void *hEvent)
{
    if (!USB3200_AI_VerifyParam(c, p)) return 0;
    c->ai = *p;
    c->hEvent = hEvent;
    c->nSampled = c->nReadable = 0;
    return 1;
}

/* One segment of nPointsPerChan points per channel every nPointsPerChan / fSampleRate seconds. */
static void *Sample(void *arg)
{
    Card *c = arg;
    double fStart = Now(), fPeriod = c->ai.nPointsPerChan / c->ai.fSampleRate, fNext;
    struct timespec t;
    pthread_mutex_lock(&lock);
    while (c->bSampling)
    {
        fNext = fStart + (c->nSampled + 1) * fPeriod;
        t.tv_sec = (time_t)fNext;
        t.tv_nsec = (long)((fNext - t.tv_sec) * 1e9);
        if (pthread_cond_timedwait(&stopped, &lock, &t) != ETIMEDOUT) continue;
        c->nSampled++;
        c->nReadable++;
        if (c->hEvent) SetEvent(c->hEvent);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

int USB3200_AI_Start(Card *c)
{
    if (!c->ai.nSampChanCount || c->bSampling) return 0;
    c->bSampling = 1;
    return pthread_create(&c->sampler, NULL, Sample, c) == 0;
}

int USB3200_AI_SetForceTrig(Card *c) { return c->bSampling; }

int USB3200_AI_Stop(Card *c)
{
    int bSampling;
    pthread_mutex_lock(&lock);
    bSampling = c->bSampling;
    c->bSampling = 0;
    pthread_cond_broadcast(&stopped);
    pthread_mutex_unlock(&lock);
    if (bSampling) pthread_join(c->sampler, NULL);
    return 1;
}

int USB3200_AI_Release(Card *c)
{
    USB3200_AI_Stop(c);
    memset(&c->ai, 0, sizeof c->ai);
    c->hEvent = NULL;
    return 1;
}

int USB3200_AI_GetStatus(Card *c, AI_STATUS *p)
{
    memset(p, 0, sizeof *p);
    pthread_mutex_lock(&lock);
    p->bSampling = p->bTriggered = c->bSampling;
    p->nReadableSegments = c->nReadable;
    p->nSampledSegments = c->nSampled;
    pthread_mutex_unlock(&lock);
    return 1;
}

int USB3200_AI_ClearBuffer(Card *c)
{
    pthread_mutex_lock(&lock);
    c->nReadable = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

static double Level(uint32_t nChannel)
{
    const char *s = getenv("USB3200_STUB_AI");
    for (; s && nChannel; nChannel--)
        if ((s = strchr(s, ','))) s++;
    return s ? strtod(s, NULL) : 0;
}

static double CodeWidth(uint32_t nSampleRange) { return (fRangeMax[nSampleRange] - fRangeMin[nSampleRange]) / CODE_COUNT; }

/* The input times the gain, clipped to the range and quantized. */
static uint16_t Code(uint32_t nSampleRange, uint32_t nSampleGain, double fVolt)
{
    double fCode = floor((fVolt * (1 << nSampleGain) - fRangeMin[nSampleRange]) / CodeWidth(nSampleRange) + 0.5);
    return fCode < 0 ? 0 : fCode > CODE_COUNT - 1 ? CODE_COUNT - 1 : fCode;
}

static double Volt(uint32_t nSampleRange, uint32_t nSampleGain, uint16_t nCode)
{
    return (nCode * CodeWidth(nSampleRange) + fRangeMin[nSampleRange]) / (1 << nSampleGain);
}

/* nSizePoints points interleaved by sampled channel, into pCodeBuffer, or else as volts into pVoltBuffer. */
static void Read(Card *c, uint16_t *pCodeBuffer, double *pVoltBuffer, uint32_t nSizePoints)
{
    uint32_t i;
    for (i = 0; i < nSizePoints; i++)
    {
        AI_CH_PARAM *ch = &c->ai.CHParam[i % c->ai.nSampChanCount];
        uint16_t nCode = Code(c->ai.nSampleRange, ch->nSampleGain, Level(ch->nChannel));
        if (pCodeBuffer) pCodeBuffer[i] = nCode;
        else pVoltBuffer[i] = Volt(c->ai.nSampleRange, ch->nSampleGain, nCode);
    }
}

static int OneRead(Card *c, uint16_t *pCodeBuffer, double *pVoltBuffer, uint32_t nSizePoints, uint32_t *pRetPoints)
{
    *pRetPoints = 0;
    if (!c->ai.nSampChanCount) return 0;
    Read(c, pCodeBuffer, pVoltBuffer, nSizePoints);
    *pRetPoints = nSizePoints;
    return 1;
}

int USB3200_AI_OneReadChannelsV(Card *c, double *p, uint32_t n, uint32_t *pRet) { return OneRead(c, NULL, p, n, pRet); }
int USB3200_AI_SOneReadChannelsV(Card *c, double *p, uint32_t n, uint32_t *pRet) { return OneRead(c, NULL, p, n, pRet); }
int USB3200_AI_OneReadChannels(Card *c, uint16_t *p, uint32_t n, uint32_t *pRet) { return OneRead(c, p, NULL, n, pRet); }

/* One readable segment, or as much of it as nSizePoints holds. */
static uint32_t ContRead(Card *c, uint16_t *pCodeBuffer, double *pVoltBuffer, uint32_t nSizePoints, uint32_t *pRetPoints)
{
    uint32_t nSegment = c->ai.nPointsPerChan * c->ai.nSampChanCount;
    *pRetPoints = 0;
    pthread_mutex_lock(&lock);
    if (!c->nReadable)
    {
        pthread_mutex_unlock(&lock);
        return ERROR_NO_READABLE_SEGMENTS;
    }
    c->nReadable--;
    pthread_mutex_unlock(&lock);
    *pRetPoints = nSizePoints < nSegment ? nSizePoints : nSegment;
    Read(c, pCodeBuffer, pVoltBuffer, *pRetPoints);
    return 0;
}

uint32_t USB3200_AI_ContReadChannelsV(Card *c, double *p, uint32_t n, uint32_t *pRet) { return ContRead(c, NULL, p, n, pRet); }
uint32_t USB3200_AI_ContReadChannels(Card *c, uint16_t *p, uint32_t n, uint32_t *pRet) { return ContRead(c, p, NULL, n, pRet); }

int USB3200_AI_VoltScale(Card *c, uint32_t nSampleRange, uint32_t nSampleGain, double *pVoltBuffer,
                         uint16_t *pCodeBuffer, uint32_t nSizePoints, uint32_t *pRetPoints)
{
    uint32_t i;
    if (nSampleRange > 3 || nSampleGain > 3) return 0;
    for (i = 0; i < nSizePoints; i++) pVoltBuffer[i] = Volt(nSampleRange, nSampleGain, pCodeBuffer[i]);
    *pRetPoints = nSizePoints;
    return 1;
}

void *USB3200_EVENT_Create(void) { return CreateEvent(NULL, 0, 0, NULL); }
int USB3200_EVENT_Release(void *hEvent) { return CloseHandle(hEvent); }

/* ---- Counter: counts the edges of a CTR_CLOCK_HZ clock while started ---- */

static uint32_t Count(Card *c, uint32_t n)
{
    double fEdges = (Now() - c->fCountStart[n]) * CTR_CLOCK_HZ * (c->ctr[n].nPulseDir == 2 ? 2 : 1);
    return c->nHeld[n] + (c->bCounting[n] ? (uint32_t)fEdges : 0);
}

int USB3200_CTR_InitParam(Card *c, uint32_t n, CTR_PARAM *p)
{
    if (n >= CTR_CHANNELS) return 0;
    c->ctr[n] = *p;
    return 1;
}

int USB3200_CTR_Start(Card *c, uint32_t n)
{
    if (n >= CTR_CHANNELS) return 0;
    if (c->ctr[n].bInitReset) c->nHeld[n] = 0;
    c->fCountStart[n] = Now();
    c->bCounting[n] = 1;
    return 1;
}

int USB3200_CTR_ReadChannel(Card *c, uint32_t n, uint32_t *pCountVal)
{
    if (n >= CTR_CHANNELS) return 0;
    *pCountVal = Count(c, n);
    return 1;
}

int USB3200_CTR_Stop(Card *c, uint32_t n)
{
    if (n >= CTR_CHANNELS) return 0;
    c->nHeld[n] = Count(c, n);
    c->bCounting[n] = 0;
    return 1;
}

int USB3200_CTR_Release(Card *c, uint32_t n) { return USB3200_CTR_Stop(c, n); }

/* ---- Digital I/O: one port; nothing is wired to it, so an input line reads 0 ---- */

static uint8_t LineLevel(Card *c, uint32_t nLine) { return c->bOutputEn[nLine] && c->bLevel[nLine]; }

int USB3200_DIO_InitParam(Card *c, uint32_t nPort, DIO_PARAM *p)
{
    if (nPort) return 0;
    memcpy(c->bOutputEn, p->bOutputEn, DIO_CHANNELS);
    return 1;
}

int USB3200_DIO_GetParam(Card *c, uint32_t nPort, DIO_PARAM *p)
{
    if (nPort) return 0;
    memset(p, 0, sizeof *p);
    memcpy(p->bOutputEn, c->bOutputEn, DIO_CHANNELS);
    return 1;
}

int USB3200_DIO_ReadPort(Card *c, uint32_t nPort, uint32_t *pPortData, uint8_t *bLineDataBuf)
{
    uint32_t i;
    if (nPort) return 0;
    *pPortData = 0;
    for (i = 0; i < DIO_CHANNELS; i++)
    {
        *pPortData |= LineLevel(c, i) << i;
        if (bLineDataBuf) bLineDataBuf[i] = LineLevel(c, i);
    }
    return 1;
}

int USB3200_DIO_WritePort(Card *c, uint32_t nPort, uint32_t nPortData, uint8_t *bLineDataBuf)
{
    uint32_t i;
    if (nPort) return 0;
    for (i = 0; i < DIO_CHANNELS; i++)
        if (c->bOutputEn[i]) c->bLevel[i] = bLineDataBuf ? bLineDataBuf[i] != 0 : nPortData >> i & 1;
    return 1;
}

int USB3200_DIO_ReadLine(Card *c, uint32_t nPort, uint32_t nLine, uint8_t *pLineData)
{
    if (nPort || nLine >= DIO_CHANNELS) return 0;
    *pLineData = LineLevel(c, nLine);
    return 1;
}

int USB3200_DIO_WriteLine(Card *c, uint32_t nPort, uint32_t nLine, uint8_t bLineData)
{
    if (nPort || nLine >= DIO_CHANNELS || !c->bOutputEn[nLine]) return 0;
    c->bLevel[nLine] = bLineData != 0;
    return 1;
}

int USB3200_DIO_Release(uint32_t nPort, Card *c) { return nPort == 0; }

/* ---- File helpers: a handle is the file descriptor, -1 on failure ---- */

intptr_t USB3200_FILE_Create(const char *strFileName, int nOptMode)
{
    static const int flags[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT };
    if (nOptMode < 1 || nOptMode > 4) return -1;
    return open(strFileName, O_RDWR | flags[nOptMode], 0644);
}

uint32_t USB3200_FILE_Read(intptr_t hFile, void *pDataBuffer, uint32_t nSizeBytes)
{
    ssize_t n = read(hFile, pDataBuffer, nSizeBytes);
    return n < 0 ? 0 : n;
}

uint32_t USB3200_FILE_Write(intptr_t hFile, const void *pDataBuffer, uint32_t nSizeBytes)
{
    ssize_t n = write(hFile, pDataBuffer, nSizeBytes);
    return n < 0 ? 0 : n;
}

uint64_t USB3200_FILE_GetLength(intptr_t hFile)
{
    struct stat st;
    return fstat(hFile, &st) ? 0 : st.st_size;
}

/* The bases BEGIN, CURRENT and END are 0, 1 and 2, as SEEK_SET, SEEK_CUR and SEEK_END. */
int USB3200_FILE_SetOffset(intptr_t hFile, int64_t nOffsetBytes, int nBaseMode)
{
    return nBaseMode >= 0 && nBaseMode <= 2 && lseek(hFile, nOffsetBytes, nBaseMode) != -1;
}

uint64_t USB3200_FILE_GetDiskFreeBytes(const char *strDiskName)
{
    struct statvfs st;
    return statvfs(strDiskName, &st) ? 0 : (uint64_t)st.f_bavail * st.f_frsize;
}

int USB3200_FILE_Release(intptr_t hFile) { return close(hFile) == 0; }

/* ---- Console helpers ---- */

int USB3200_AUX_kbhit(void) { return _kbhit() != 0; }
signed char USB3200_AUX_getch(void) { return _getch(); }
int USB3200_AUX_DelayTime(uint32_t nMicrosecond)
{
    struct timespec t = { nMicrosecond / 1000000, nMicrosecond % 1000000 * 1000L };
    return nanosleep(&t, NULL) == 0;
}
