/* Stand-in for the two kernel32.dll calls Cli.EnsureConsole makes, for running the Windows build
 * under Mono. A Linux process already has the console it was started from, so attaching to the
 * parent's console and allocating one both succeed without doing anything. Mono is pointed here by
 * the dllentry lines stubs/env.sh writes into its MONO_CONFIG. */
int AttachConsole(unsigned int process) { (void)process; return 1; }
int AllocConsole(void) { return 1; }
