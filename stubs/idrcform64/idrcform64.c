/*
 * Stand-in for idrcform64.dll, the native form-recognition engine that CApiSample_VB calls,
 * which cannot be had here. It holds only the functions that Module1.Main calls and hands the
 * work on to Leptonica (reading, deskewing and turning pages) and Tesseract (recognising text).
 * A format file is this stand-in's own plain text: one field a line, "x y width height" in
 * pixels of the upright page, fields numbered from 0 in file order.
 */
#include <stdio.h>
#include <string.h>
#include <leptonica/allheaders.h>
#include <tesseract/capi.h>

static TessBaseAPI *api;
static BOXAA *formats;   /* one BOXA of fields per registered format */
static PIX *page;        /* the current page, straightened and turned */
static int matched = -1; /* index of the matched format, -1 before a match */

int IDRCInitExtractFields(int size)
{
    setMsgSeverity(L_SEVERITY_NONE);
    api = TessBaseAPICreate();
    if (TessBaseAPIInit3(api, NULL, "jpn+eng") != 0)
        return 1;
    formats = boxaaCreate(0);
    return 0;
}

int IDRCAddFormatFile(const char *name)
{
    int x, y, w, h;
    FILE *fp = fopen(name, "r");
    if (fp == NULL)
        return 1;
    BOXA *fields = boxaCreate(0);
    while (fscanf(fp, "%d %d %d %d", &x, &y, &w, &h) == 4)
        boxaAddBox(fields, boxCreate(x, y, w, h), L_INSERT);
    fclose(fp);
    if (boxaGetCount(fields) == 0) {
        boxaDestroy(&fields);
        return 2;
    }
    boxaaAddBoxa(formats, fields, L_INSERT);
    return 0;
}

int IDRCGetFormatFilesNumber(void)
{
    return boxaaGetCount(formats);
}

int IDRCSetExtractImage(const char *name, int pageNo)
{
    int format;
    pixDestroy(&page);
    matched = -1;
    if (findFileFormat(name, &format) != 0)
        return 1;
    if (L_FORMAT_IS_TIFF(format))
        page = pixReadTiff(name, pageNo - 1);
    else if (pageNo == 1)
        page = pixRead(name);
    return page == NULL ? 2 : 0;
}

int IDRCAutoSkewExtractImage(double *angle)
{
    float found = 0;
    *angle = 0;
    if (page == NULL)
        return 1;
    PIX *straight = pixFindSkewAndDeskew(page, 2, &found, NULL);
    if (straight != page)
        *angle = found;
    pixDestroy(&page);
    page = straight;
    return 0;
}

/* recognises field `num` of format `f` on the image last given to Tesseract, `pix`;
   NULL, with confidence 0, when the field lies wholly outside it */
static char *ReadField(PIX *pix, int f, int num, int *conf)
{
    int x, y, w, h;
    BOX *field = boxaaGetBox(formats, f, num, L_CLONE);
    BOX *clipped = boxClipToRectangle(field, pixGetWidth(pix), pixGetHeight(pix));
    char *text = NULL;
    *conf = 0;
    if (clipped != NULL) {
        boxGetGeometry(clipped, &x, &y, &w, &h);
        TessBaseAPISetRectangle(api, x, y, w, h);
        text = TessBaseAPIGetUTF8Text(api);
        *conf = TessBaseAPIMeanTextConf(api);
    }
    boxDestroy(&field);
    boxDestroy(&clipped);
    return text;
}

static int FieldsNumber(int f)
{
    BOXA *fields = boxaaGetBoxa(formats, f, L_CLONE);
    int n = boxaGetCount(fields);
    boxaDestroy(&fields);
    return n;
}

int IDRCSetMatchFormatWithRotateImage(int *direct)
{
    int best = -1, conf;
    double bestScore = -1;
    PIX *bestTurned = NULL;
    *direct = 0;
    if (page == NULL)
        return -1;
    for (int turns = 0; turns < 4; turns++) {
        PIX *turned = pixRotateOrth(page, turns);
        TessBaseAPISetImage2(api, turned);
        for (int f = 0; f < boxaaGetCount(formats); f++) {
            int n = FieldsNumber(f);
            double score = 0;
            for (int i = 0; i < n; i++) {
                TessDeleteText(ReadField(turned, f, i, &conf));
                score += conf;
            }
            score /= n;
            if (score > bestScore) {
                bestScore = score;
                best = f;
                *direct = turns;
                pixDestroy(&bestTurned);
                bestTurned = pixClone(turned);
            }
        }
        pixDestroy(&turned);
    }
    if (best < 0)
        return -1;
    pixDestroy(&page);
    page = bestTurned;
    TessBaseAPISetImage2(api, page);
    matched = best;
    return best;
}

int IDRCGetExtractFieldsNumber(void)
{
    return matched < 0 ? 0 : FieldsNumber(matched);
}

int IDRCGetOneExtractFieldText(int num, char *buf, int size)
{
    int conf;
    if (matched < 0 || num < 0 || num >= FieldsNumber(matched))
        return 1;
    char *text = ReadField(page, matched, num, &conf);
    int n = text == NULL ? 0 : strlen(text);
    while (n > 0 && (text[n - 1] == '\n' || text[n - 1] == ' '))
        n--;
    if (n > size - 1)
        for (n = size - 1; n > 0 && (text[n] & 0xC0) == 0x80; n--)
            ;
    memcpy(buf, text, n);
    buf[n] = '\0';
    TessDeleteText(text);
    return 0;
}

int IDRCTerminateExtractFields(void)
{
    TessBaseAPIEnd(api);
    TessBaseAPIDelete(api);
    pixDestroy(&page);
    boxaaDestroy(&formats);
    return 0;
}
