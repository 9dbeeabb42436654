/* Substituto do kernel32.dll do Windows, so com o que Casca chama. O rodar compila como
 * kernel32.dll.so numa pasta do LD_LIBRARY_PATH, onde o .NET acha o "kernel32.dll".
 * SetThreadExecutionState guarda os sinais e devolve os de antes; AttachConsole diz se a saida
 * padrao ja e um terminal. */
#include <stdint.h>
#include <unistd.h>

static uint32_t sinais;

uint32_t SetThreadExecutionState(uint32_t novos)
{
    uint32_t antes = sinais;
    sinais = novos;
    return antes;
}

int32_t AttachConsole(int32_t pid)
{
    (void)pid;
    return isatty(STDOUT_FILENO);
}
