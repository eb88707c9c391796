/* Stand-in for the two kernel32.dll console calls of P7S Signer (AttachConsole, AllocConsole).
   Built to libkernel32.so beside P7SSigner.exe and mapped by its config: under Mono the program
   already writes to the terminal it was started from, so both report success. */
int AttachConsole(int pid) { (void)pid; return 1; }
int AllocConsole(void) { return 1; }
