#!/usr/bin/env python3
# Stand-in for the MP tool assistant (the meter helper that MpToolAssistantProcess starts when a
# layout sets <mp_tool_assistant_path>). It speaks the same protocol: one JSON object per line on
# stdin ({"type":"task","name":...,"task_index":n,"args":[...]} or {"type":"exit"}) and on stdout
# (task_runner_start, task_run_start, task_run_finished {ret}, task_runner_finished, and
# task_event "report_current" {current}). Instead of a meter it "measures" the board
# stand-in: the current is the sum of the key current= (amperes, default 0.001) of every DUT whose
# dut.ini says power=1, in $MPTOOL_BOARD_DIR or ./board_state of the working directory.
import glob
import json
import os
import sys
import threading
import time

out_lock = threading.Lock()
reporting = threading.Event()


def send(msg):
    with out_lock:
        sys.stdout.write(json.dumps(msg) + "\n")
        sys.stdout.flush()


def board_dir():
    return os.environ.get("MPTOOL_BOARD_DIR") or os.path.join(os.getcwd(), "board_state")


def measure():
    total = 0.0
    for ini in glob.glob(os.path.join(board_dir(), "dev*", "dut.ini")):
        values = {}
        with open(ini) as f:
            for line in f:
                key, _, value = line.strip().partition("=")
                values[key] = value
        if values.get("power", "0").strip() == "1":
            total += float(values.get("current", "0.001"))
    return total


def report_loop():
    while True:
        reporting.wait()
        send({"type": "task_event", "context": {"name": "report_current", "current": measure()}})
        time.sleep(0.1)


def run_task(name, args):
    if name == "mp_tool_assistant.connect_ks34465a":
        return len(args) == 1 and args[0] != ""
    if name == "mp_tool_assistant.start_report_current":
        reporting.set()
        return True
    if name == "mp_tool_assistant.stop_report_current":
        reporting.clear()
        return True
    return False


def main():
    threading.Thread(target=report_loop, daemon=True).start()
    for line in sys.stdin:
        try:
            msg = json.loads(line)
        except ValueError:
            continue
        if msg.get("type") == "exit":
            break
        if msg.get("type") != "task":
            continue
        index = msg.get("task_index", 0)
        send({"type": "task_runner_start", "context": {"task_index": index}})
        send({"type": "task_run_start", "context": {"task_index": index}})
        ret = run_task(msg.get("name"), msg.get("args") or [])
        send({"type": "task_run_finished", "context": {"task_index": index, "ret": ret}})
        send({"type": "task_runner_finished", "context": {"task_index": index}})


if __name__ == "__main__":
    main()
