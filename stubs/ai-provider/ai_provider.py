#!/usr/bin/env python3
"""Stand-in AI provider for LargeFileViewer (no language model: it answers from the request).

Speaks the two API shapes the program uses, on 127.0.0.1 only:
  POST /v1/messages          Anthropic Messages API (plain JSON or SSE with "stream": true)
  POST /v1/chat/completions  OpenAI chat completions (plain JSON or "data:" chunks + [DONE])
  GET  /v1/models            model list ({"data": [{"id": ...}]}, both shapes)
The answer echoes the last user message behind a prefix naming the model, the number of
messages and the system prompt's length; streamed answers come word by word.

Usage: python3 ai_provider.py PORT [--key KEY] [--fail-first N] [--delay SECONDS]
  PORT 0 picks a free port. The first stdout line is "listening on http://127.0.0.1:PORT".
  --key KEY       refuse (401) requests whose x-api-key / Bearer token is not KEY
  --fail-first N  answer the first N POST requests with 429 (Retry-After: 1)
  --delay SECONDS wait this long before each chunk of a streamed answer
  --quiet         no request log on stderr
"""
import argparse
import json
import re
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None
fails_left = 0


def error_body(anthropic, kind, message):
    if anthropic:
        return {"type": "error", "error": {"type": kind, "message": message}}
    return {"error": {"message": message, "type": kind, "code": None}}


def content_text(content):
    # Content is a string or a list of {"type": "text", "text": ...} blocks.
    if isinstance(content, list):
        return "".join(b.get("text", "") for b in content if isinstance(b, dict))
    return content or ""


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue"

    def log_message(self, fmt, *a):
        if not args.quiet:
            super().log_message(fmt, *a)

    def send_json(self, code, obj, headers=None):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def key_ok(self):
        if not args.key:
            return True
        auth = self.headers.get("Authorization", "")
        given = self.headers.get("x-api-key") or (auth[7:] if auth.startswith("Bearer ") else "")
        return given == args.key

    def do_GET(self):
        if self.path.rstrip("/") != "/v1/models":
            return self.send_json(404, error_body(False, "not_found_error", f"no route {self.path}"))
        if not self.key_ok():
            return self.send_json(401, error_body(False, "authentication_error", "invalid api key"))
        self.send_json(200, {"object": "list", "has_more": False, "data": [
            {"id": m, "object": "model", "type": "model", "display_name": m, "owned_by": "stand-in"}
            for m in ("stand-in-echo", "stand-in-echo-large")]})

    def do_POST(self):
        global fails_left
        # The body is read first, so that refusals never close a socket with unread data.
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        anthropic = self.path == "/v1/messages"
        if not anthropic and self.path != "/v1/chat/completions":
            return self.send_json(404, error_body(False, "not_found_error", f"no route {self.path}"))
        if not self.key_ok():
            return self.send_json(401, error_body(anthropic, "authentication_error", "invalid api key"))
        if fails_left > 0:
            fails_left -= 1
            return self.send_json(429, error_body(anthropic, "rate_limit_error", "rate limited (stand-in --fail-first)"),
                                  {"Retry-After": "1"})
        try:
            req = json.loads(raw.decode("utf-8"))
        except ValueError as e:
            return self.send_json(400, error_body(anthropic, "invalid_request_error", f"bad JSON: {e}"))
        model, messages = req.get("model"), req.get("messages") or []
        if not model:
            return self.send_json(400, error_body(anthropic, "invalid_request_error", "model: field required"))
        if anthropic and not self.headers.get("anthropic-version"):
            return self.send_json(400, error_body(True, "invalid_request_error", "anthropic-version header is required"))

        system = req.get("system", "") if anthropic else "".join(
            content_text(m.get("content")) for m in messages if m.get("role") == "system")
        users = [content_text(m.get("content")) for m in messages if m.get("role") == "user"]
        answer = (f"[stand-in {model}: {len(messages)} messages, system prompt {len(system)} chars] "
                  f"You said: {users[-1] if users else ''}")
        if req.get("stream"):
            self.stream(anthropic, model, answer)
        elif anthropic:
            self.send_json(200, {"id": "msg_standin", "type": "message", "role": "assistant", "model": model,
                                 "content": [{"type": "text", "text": answer}], "stop_reason": "end_turn"})
        else:
            self.send_json(200, {"id": "chatcmpl-standin", "object": "chat.completion", "created": int(time.time()),
                                 "model": model, "choices": [{"index": 0, "finish_reason": "stop",
                                 "message": {"role": "assistant", "content": answer}}]})

    def stream(self, anthropic, model, answer):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True  # no Content-Length: the body ends when the socket closes

        def event(name, obj):
            time.sleep(args.delay)
            line = (f"event: {name}\n" if name else "") + "data: " + (
                obj if isinstance(obj, str) else json.dumps(obj, ensure_ascii=False)) + "\n\n"
            self.wfile.write(line.encode("utf-8"))
            self.wfile.flush()

        chunks = re.findall(r"\S+\s*", answer) or [answer]
        if anthropic:
            event("message_start", {"type": "message_start", "message": {"id": "msg_standin", "type": "message",
                  "role": "assistant", "model": model, "content": []}})
            event("content_block_start", {"type": "content_block_start", "index": 0,
                  "content_block": {"type": "text", "text": ""}})
            for c in chunks:
                event("content_block_delta", {"type": "content_block_delta", "index": 0,
                      "delta": {"type": "text_delta", "text": c}})
            event("content_block_stop", {"type": "content_block_stop", "index": 0})
            event("message_delta", {"type": "message_delta", "delta": {"stop_reason": "end_turn"}})
            event("message_stop", {"type": "message_stop"})
        else:
            base = {"id": "chatcmpl-standin", "object": "chat.completion.chunk", "model": model}
            event(None, {**base, "choices": [{"index": 0, "delta": {"role": "assistant", "content": ""}}]})
            for c in chunks:
                event(None, {**base, "choices": [{"index": 0, "delta": {"content": c}}]})
            event(None, {**base, "choices": [{"index": 0, "delta": {}, "finish_reason": "stop"}]})
            event(None, "[DONE]")


def main():
    global args, fails_left
    p = argparse.ArgumentParser(description="Stand-in AI provider (echo) on 127.0.0.1")
    p.add_argument("port", type=int)
    p.add_argument("--key", default="")
    p.add_argument("--fail-first", type=int, default=0)
    p.add_argument("--delay", type=float, default=0)
    p.add_argument("--quiet", action="store_true")
    args = p.parse_args()
    fails_left = args.fail_first
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
