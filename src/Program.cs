/*
 * Starts the launcher on an STA thread and exits with its result.
 */
using System;

static class Start { [STAThread] static int Main() { return Play.Run(); } }
