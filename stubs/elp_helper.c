/* Stand-in for the native helpers that talk to the GPU driver and the panel: built as
 * IntelELPHelperDll.dll and, with AMD defined, as MIRIVOSysAmdELPHelper.dll. The attached panels
 * are the environment variable ATTACHED_PANELS, "VID:PID" in hex separated by ','; an AUX write is
 * printed to standard output instead of reaching the panel. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint16_t Vid; uint16_t Pid; } DisplayVidPid;
typedef struct { uint32_t Addr; uint8_t *Data; uint32_t DataLen; } AuxData;

#ifdef AMD
#define PANEL DisplayVidPid
#define VIDPID(panel) (panel)
#define SUCCESS 1          /* Sucecess wrote to TCON */
#define NOT_ATTACHED 0     /* no match pid vid */
#else
#define PANEL const DisplayVidPid *
#define VIDPID(panel) (*(panel))
#define SUCCESS 0          /* CTL_RESULT_SUCCESS */
#define NOT_ATTACHED 1207959555 /* CTL_RESULT_ERROR_DISPLAY_NOT_ATTACHED */
#endif

unsigned int GetAllDisplayVidPid(DisplayVidPid **panels, int *length)
{
    const char *attached = getenv("ATTACHED_PANELS");
    char *list = strdup(attached ? attached : "");
    int capacity = 1;
    for (const char *c = list; *c; c++)
        capacity += *c == ',';

    *panels = malloc(capacity * sizeof(DisplayVidPid));
    *length = 0;
    char *rest = list;
    for (char *item; (item = strtok_r(rest, ",", &rest));)
    {
        DisplayVidPid panel;
        if (sscanf(item, " %hx:%hx", &panel.Vid, &panel.Pid) == 2)
            (*panels)[(*length)++] = panel;
    }
    free(list);
    return 0;
}

static int IsAttached(DisplayVidPid panel)
{
    DisplayVidPid *panels;
    int length, found = 0;
    GetAllDisplayVidPid(&panels, &length);
    for (int i = 0; i < length; i++)
        found |= panels[i].Vid == panel.Vid && panels[i].Pid == panel.Pid;
    free(panels);
    return found;
}

int SetElp(PANEL panel, const AuxData *auxDatas, int count)
{
    DisplayVidPid vidPid = VIDPID(panel);
    if (!IsAttached(vidPid))
        return NOT_ATTACHED;

    for (int i = 0; i < count; i++)
    {
        printf("AUX write %04X:%04X 0x%X:", vidPid.Vid, vidPid.Pid, auxDatas[i].Addr);
        for (uint32_t j = 0; j < auxDatas[i].DataLen; j++)
            printf(" %02X", auxDatas[i].Data[j]);
        printf("\n");
    }
    fflush(stdout);
    return SUCCESS;
}

int ValidateElpCmd(PANEL panel, const AuxData *auxDatas, int count, int *sum)
{
    (void)panel;
    *sum = 0;
    for (int i = 0; i < count; i++)
        for (uint32_t j = 0; j < auxDatas[i].DataLen; j++)
            *sum += auxDatas[i].Data[j];
    return SUCCESS;
}

#ifndef AMD
int Test(void)
{
    DisplayVidPid *panels;
    int length;
    GetAllDisplayVidPid(&panels, &length);
    printf("Test: %d panel(s) attached\n", length);
    for (int i = 0; i < length; i++)
        printf("Test: panel %04X:%04X\n", panels[i].Vid, panels[i].Pid);
    fflush(stdout);
    free(panels);
    return 0;
}
#endif
