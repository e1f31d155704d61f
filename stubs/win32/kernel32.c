/*
 * Stand-in for Windows' kernel32.dll on Linux: NOT the real library. It exports only the entry
 * points the program declares from it: the job object calls of TrabajoDeWindows.cs (CreateJobObject,
 * SetInformationJobObject, AssignProcessToJobObject, IsProcessInJob, CloseHandle) and LocalFree.
 * It does their work: a job remembers the processes assigned to it, and closing its handle with
 * KILL_ON_JOB_CLOSE set kills them and their descendants.
 * .NET hands over a process handle that carries no pid on Linux, so the process assigned is the
 * newest child that no job holds yet, among those the calling thread started (Trabajos assigns right
 * after Start, on the same thread: two jobs started at once on two threads each get their own).
 * Built by src/Golem/golem.csproj with gcc on non-Windows, as kernel32.dll.so next to golem.dll.
 */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <sys/syscall.h>
#include <unistd.h>

#define MARCA 0x4a4f4221u              /* "JOB!": tells a job handle from anything else */
#define MATAR_AL_CERRAR 0x00002000u    /* JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE */
#define INFO_LIMITES_EXTENDIDOS 9      /* JobObjectExtendedLimitInformation */
#define MAX_PROCESOS 64

typedef struct { void *mango; int pid; unsigned long long inicio; } Proceso;
typedef struct Job { uint32_t marca; uint32_t banderas; int n; Proceso procesos[MAX_PROCESOS]; struct Job *siguiente; } Job;

static Job *jobs = NULL;
static pthread_mutex_t candado = PTHREAD_MUTEX_INITIALIZER;

/* ppid and start time (in ticks) of a live process, from /proc/<pid>/stat; 0 if it is gone */
static int leer_stat(int pid, int *ppid, unsigned long long *inicio) {
    char ruta[64], linea[1024];
    snprintf(ruta, sizeof ruta, "/proc/%d/stat", pid);
    FILE *f = fopen(ruta, "r");
    if (!f) return 0;
    int ok = fgets(linea, sizeof linea, f) != NULL;
    fclose(f);
    char *p = ok ? strrchr(linea, ')') : NULL; /* the name may hold spaces and brackets */
    if (!p) return 0;
    char *resto, *campo = strtok_r(p + 1, " ", &resto);
    char estado = campo ? campo[0] : 'Z';
    /* after the name: state is field 3, ppid field 4, starttime field 22 */
    for (int i = 4; campo && i <= 22; i++) {
        campo = strtok_r(NULL, " ", &resto);
        if (campo && i == 4) *ppid = atoi(campo);
        if (campo && i == 22) *inicio = strtoull(campo, NULL, 10);
    }
    return campo != NULL && estado != 'Z';
}

static int en_algun_job(int pid) {
    for (Job *j = jobs; j; j = j->siguiente)
        for (int i = 0; i < j->n; i++) if (j->procesos[i].pid == pid) return 1;
    return 0;
}

static void matar_arbol(int pid) {
    DIR *d = opendir("/proc");
    struct dirent *e;
    kill(pid, SIGSTOP); /* so that it makes no new children while they are looked for */
    while (d && (e = readdir(d))) {
        int otro = atoi(e->d_name), ppid;
        unsigned long long inicio;
        if (otro > 0 && leer_stat(otro, &ppid, &inicio) && ppid == pid) matar_arbol(otro);
    }
    if (d) closedir(d);
    kill(pid, SIGKILL);
}

void *CreateJobObject(void *atributos, const uint16_t *nombre) {
    Job *j = calloc(1, sizeof(Job));
    if (!j) return NULL;
    j->marca = MARCA;
    pthread_mutex_lock(&candado);
    j->siguiente = jobs;
    jobs = j;
    pthread_mutex_unlock(&candado);
    return j;
}

int SetInformationJobObject(void *mango, int clase, void *info, uint32_t tamano) {
    Job *j = mango;
    /* LimitFlags sits after the two 8-byte time limits of JOBOBJECT_BASIC_LIMIT_INFORMATION */
    if (!j || j->marca != MARCA || clase != INFO_LIMITES_EXTENDIDOS || !info || tamano < 20) return 0;
    j->banderas = *(uint32_t *)((char *)info + 16);
    return 1;
}

/* " pid pid … " of the children this thread started (/proc/self/task/<tid>/children); empty where the kernel lists none */
static void hijos_del_hilo(char *lista, size_t tope) {
    char ruta[64];
    snprintf(ruta, sizeof ruta, "/proc/self/task/%ld/children", (long)syscall(SYS_gettid));
    FILE *f = fopen(ruta, "r");
    size_t n = f ? fread(lista + 1, 1, tope - 3, f) : 0;
    if (f) fclose(f);
    lista[0] = ' ';
    lista[n + 1] = ' ';
    lista[n + 2] = 0;
}

int AssignProcessToJobObject(void *mango, void *proceso) {
    Job *j = mango;
    if (!j || j->marca != MARCA || j->n >= MAX_PROCESOS) return 0;
    char hilo[4096], clave[16];
    hijos_del_hilo(hilo, sizeof hilo);
    pthread_mutex_lock(&candado);
    int elegido = 0, ppid;
    unsigned long long mas_nuevo = 0, inicio;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        int pid = atoi(e->d_name);
        snprintf(clave, sizeof clave, " %d ", pid);
        if (strlen(hilo) > 2 && !strstr(hilo, clave)) continue;
        if (pid > 0 && leer_stat(pid, &ppid, &inicio) && ppid == getpid() && inicio >= mas_nuevo && !en_algun_job(pid)) {
            elegido = pid;
            mas_nuevo = inicio;
        }
    }
    if (d) closedir(d);
    if (elegido) j->procesos[j->n++] = (Proceso){ proceso, elegido, mas_nuevo };
    pthread_mutex_unlock(&candado);
    return elegido != 0;
}

int IsProcessInJob(void *proceso, void *mango, int *dentro) {
    Job *j = mango;
    if (!j || j->marca != MARCA || !dentro) return 0;
    *dentro = 0;
    for (int i = 0; i < j->n; i++) if (j->procesos[i].mango == proceso) *dentro = 1;
    return 1;
}

int CloseHandle(void *mango) {
    Job *j = mango;
    if (!j || j->marca != MARCA) return 0;
    pthread_mutex_lock(&candado);
    for (Job **p = &jobs; *p; p = &(*p)->siguiente) if (*p == j) { *p = j->siguiente; break; }
    pthread_mutex_unlock(&candado);
    for (int i = 0; i < j->n && (j->banderas & MATAR_AL_CERRAR); i++) {
        int ppid;
        unsigned long long inicio;
        /* only the same process: a pid that was reused since belongs to someone else */
        if (leer_stat(j->procesos[i].pid, &ppid, &inicio) && inicio == j->procesos[i].inicio) matar_arbol(j->procesos[i].pid);
    }
    j->marca = 0;
    free(j);
    return 1;
}

void *LocalFree(void *memoria) {
    free(memoria);
    return NULL;
}
