# Stand-in for the game's test run (run with sh by the cmd.exe stand-in). It writes the lines
# "TELEMETRY SAMPLE #n was captured ok" into the console log, numbered on from the count in the
# response file (-skip_telemetry_samples=N) when that file exists, then "LAST TELEMETRY SAMPLE".
#   GAME_CONSOLE_LOG     the console log (TesterMonitor's --console_log)
#   GAME_RESPONSE_FILE   the response file (TesterMonitor's --skip_filename)
#   GAME_SAMPLES         how many samples the whole capture has (default 3)
skipped=0
if [ -f "$GAME_RESPONSE_FILE" ]; then
    skipped=$(sed -n 's/^-skip_telemetry_samples=\([0-9]*\).*/\1/p' "$GAME_RESPONSE_FILE")
fi
n=${skipped:-0}
while [ "$n" -lt "${GAME_SAMPLES:-3}" ]; do
    n=$((n + 1))
    echo "TELEMETRY SAMPLE #$n was captured ok" >> "$GAME_CONSOLE_LOG"
done
echo "LAST TELEMETRY SAMPLE" >> "$GAME_CONSOLE_LOG"
