#!/usr/bin/env python3
# Stand-in for the TeltaRia phone app: the phone side of the protocol in 001_TeltaRiaDesktop/src/MjpegStreamClient.cs.
"""A phone whose camera is a generated moving test picture (H.264 or JPEG from ffmpeg).

It keeps the phone's state (lens, revisions, zoom and focus, device toggles, the background
session and the audio it received) and answers every request from that state.
"""
import argparse, hashlib, ipaddress, json, os, queue, re, socket, struct, subprocess, tempfile, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SIZES = {'480p': (854, 480), '720p': (1280, 720), '1080p': (1920, 1080), '4k': (3840, 2160)}
LENSES = {  # zoom range, focus support, and the test picture each lens films
    'back': dict(min=1.0, max=4.0, focus=True, lock=True, source='testsrc2'),
    'front': dict(min=1.0, max=2.0, focus=False, lock=False, source='testsrc'),
}
CONFIG, FRAME, JPEG, CAMERA, DEVICES, KEEPALIVE = 1, 2, 3, 4, 5, 6
MAX_IMAGE = 20 * 1024 * 1024


class HttpError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Stream:
    """One open GET /stream: a queue of framed messages written by the handler thread."""

    def __init__(self):
        self.messages = queue.Queue(maxsize=8)
        self.closed = threading.Event()
        self.sequence = 0
        self.config = None

    def push(self, kind, body, droppable=False):
        try:
            self.messages.put(struct.pack('>IB', len(body), kind) + body, block=not droppable, timeout=2)
        except queue.Full:
            pass  # a slow desktop loses frames; their sequence numbers show the gap

    def frame(self, kind, payload, width, height, key, background, captured):
        self.sequence += kind != CONFIG  # a configuration shares the sequence of the picture after it
        flags = (1 if key else 0) | (2 if background else 0)
        head = struct.pack('>qqHHHB', self.sequence + (kind == CONFIG), captured, width, height, 0, flags)
        if background:
            token, revision, generation, enabled, composed, safe = background
            head += struct.pack('>qqqB', token, revision, generation, enabled | composed << 1 | safe << 2)
        self.push(kind, head + payload, droppable=kind != CONFIG)


class Encoder:
    """One ffmpeg run with fixed picture settings; restarted whenever those settings change."""

    def __init__(self, phone, stream, picture, background):
        self.phone, self.stream, self.picture, self.background = phone, stream, picture, background
        width, height, fps, source, zoom, image = picture
        chain = f'crop=trunc(iw/{zoom}/2)*2:trunc(ih/{zoom}/2)*2,scale={width}:{height}'
        if image:  # the phone composes its camera over the uploaded background
            inputs = ['-re', '-f', 'lavfi', '-i', f'{source}=s={width // 2 & ~1}x{height // 2 & ~1}:r={fps}',
                      '-loop', '1', '-framerate', str(fps), '-i', image]
            graph = f'[1:v]scale={width}:{height},setsar=1[bg];[bg][0:v]overlay=(W-w)/2:(H-h)/2:shortest=1,{chain}'
        else:
            inputs = ['-re', '-f', 'lavfi', '-i', f'{source}=s={width}x{height}:r={fps}']
            graph = chain
        if phone.jpeg:
            graph += ',scale=out_range=pc,format=yuvj420p'
            output = ['-c:v', 'mjpeg', '-q:v', '5', '-f', 'image2pipe']
        else:
            graph += ',scale=out_color_matrix=bt709:out_range=tv,format=yuv420p'
            output = ['-c:v', 'libx264', '-preset', 'ultrafast', '-tune', 'zerolatency', '-g', str(fps),
                      '-colorspace', 'bt709', '-color_primaries', 'bt709', '-color_trc', 'bt709', '-color_range', 'tv',
                      '-x264-params', 'aud=1:repeat-headers=1', '-f', 'h264']
        command = ['ffmpeg', '-hide_banner', '-loglevel', 'error', '-nostdin', *inputs,
                   '-filter_complex', graph, '-an', *output, 'pipe:1']
        self.process = subprocess.Popen(command, stdout=subprocess.PIPE)
        self.reader = threading.Thread(target=self.read_jpeg if phone.jpeg else self.read_h264, daemon=True)
        self.reader.start()

    def stop(self):
        self.process.kill()
        self.process.wait()
        self.reader.join()  # the last picture of this run goes out before the next run's first

    def emit(self, kind, payload, key, captured):
        self.stream.frame(kind, payload, self.picture[0], self.picture[1], key, self.background, captured)

    def read_jpeg(self):
        data = b''
        while chunk := self.process.stdout.read1(1 << 16):
            data += chunk
            while (end := data.find(b'\xff\xd9')) >= 0:
                self.emit(JPEG, data[:end + 2], True, time.monotonic_ns())
                data = data[end + 2:]

    def read_h264(self):
        data, unit, started = b'', [], 0
        while True:
            chunk = self.process.stdout.read1(1 << 16)
            data += chunk
            starts = [m.start() for m in re.finditer(b'\x00\x00\x01', data)]
            # The last NAL unit is complete only once the next start code (or the end) arrives.
            ends = starts[1:] + ([len(data)] if not chunk else [])
            for begin, end in zip(starts, ends):
                nal = b'\x00\x00\x00\x01' + data[begin + 3:end].rstrip(b'\x00')
                if nal[4] & 0x1f == 9 and unit:  # an access unit delimiter opens the next picture
                    self.access_unit(unit, started)
                    unit = []
                if not unit:
                    started = time.monotonic_ns()
                unit.append(nal)
            if not chunk:
                if unit:
                    self.access_unit(unit, started)
                return
            data = data[starts[-1]:] if starts else data

    def access_unit(self, nals, captured):
        config = b''.join(n for n in nals if n[4] & 0x1f in (7, 8))
        if config and config != self.stream.config:
            self.stream.config = config
            self.emit(CONFIG, config, True, captured)
        picture = b''.join(n for n in nals if n[4] & 0x1f not in (7, 8))
        self.emit(FRAME, picture, any(n[4] & 0x1f == 5 for n in nals), captured)


class Phone:
    def __init__(self, code, jpeg, name, device_id):
        self.code, self.jpeg, self.name, self.device_id = code, jpeg, name, device_id
        self.lock = threading.RLock()
        self.images = tempfile.mkdtemp(prefix='teltaria-phone-')
        self.lens, self.revision, self.generation = 'back', 1, 1
        self.size, self.requested_fps = SIZES['720p'], 30
        self.controls = {lens: dict(zoom=1.0, focus='auto', focusState='focused') for lens in LENSES}
        self.devices = dict(webcam=True, microphone=False, speaker=False, volume=80)
        self.session, self.token, self.bg_revision = '', 0, 0
        self.bg = dict(enabled=False, assetHash=None, view=dict(cropZoom=1.0, focusX=0.5, focusY=0.5, manualRotation=0))
        self.uploads = set()
        self.audio = dict(chunks=0, bytes=0, sampleRate=0, channels=0)
        self.stream = None
        self.encoder = None

    # --- state as the desktop's records read it (camelCase JSON) ---
    def fps(self):
        return min(self.requested_fps, 30 if self.size == SIZES['4k'] else 60)

    def camera_controls(self):
        lens, current = LENSES[self.lens], self.controls[self.lens]
        return dict(focus=current['focus'], focusSupported=lens['focus'], focusLockSupported=lens['lock'],
                    focusState=current['focusState'], zoom=current['zoom'], minZoom=lens['min'], maxZoom=lens['max'])

    def background_state(self):
        enabled = self.bg['enabled']
        return dict(sessionId=self.session, sessionToken=self.token, revision=self.bg_revision,
                    captureGeneration=self.generation, enabled=enabled, state='active' if enabled else 'off',
                    message='Background active' if enabled else 'Background off', view=self.bg['view'],
                    supported=True, assetHash=self.bg['assetHash'] if enabled else None)

    def camera_state(self):
        width, height = self.size
        return dict(camera=self.lens, revision=self.revision, switching=False, controls=self.camera_controls(),
                    background=self.background_state(),
                    capturePlan=dict(requestedFps=self.requested_fps, selectedFps=self.fps(), width=width,
                                     height=height, aeMinFps=self.fps(), aeMaxFps=self.fps()))

    def device_state(self):
        d = self.devices
        return dict(cameraAllowed=True, microphoneAllowed=True, webcam=d['webcam'], microphone=d['microphone'],
                    speaker=d['speaker'], volume=d['volume'], echoCancellation=d['microphone'] and d['speaker'])

    def push_state(self, kind, state):
        if self.stream:
            self.stream.push(kind, json.dumps(state).encode())

    # --- the camera pipeline ---
    def restart_camera(self):
        """Runs a new encoder for the current picture (a new capture has bumped the generation first)."""
        if self.encoder:
            self.encoder.stop()
            self.encoder = None
        if not self.stream or not self.devices['webcam']:
            return
        composed = self.bg['enabled'] and self.bg['assetHash'] in self.uploads
        image = os.path.join(self.images, self.bg['assetHash']) if composed else None
        picture = (*self.size, self.fps(), LENSES[self.lens]['source'], self.controls[self.lens]['zoom'], image)
        background = (self.token, self.bg_revision, self.generation, self.bg['enabled'], composed, False) \
            if self.token else None
        self.encoder = Encoder(self, self.stream, picture, background)

    # --- requests ---
    def open_stream(self, query):
        resolution, fps, lens = query.get('resolution'), query.get('fps'), query.get('camera')
        if resolution not in SIZES or fps not in ('24', '30', '60') or lens not in LENSES:
            raise HttpError(400, 'Unsupported resolution, frame rate or camera')
        stream = Stream()
        with self.lock:
            if self.stream:
                self.stream.closed.set()
            self.stream = stream
            self.size, self.requested_fps = SIZES[resolution], int(fps)
            if lens != self.lens:
                self.lens, self.revision = lens, self.revision + 1
            self.set_devices(query.get('webcam') == '1', query.get('microphone') == '1',
                             query.get('speaker') == '1', int(query.get('volume', '80')))
            self.generation += 1
            self.push_state(CAMERA, self.camera_state())
            self.push_state(DEVICES, self.device_state())
            self.restart_camera()
        return stream

    def close_stream(self, stream):
        with self.lock:
            if self.stream is stream:
                self.stream = None
                self.restart_camera()

    def set_devices(self, webcam, microphone, speaker, volume):
        if not 0 <= volume <= 100:
            raise HttpError(400, 'Volume must be between 0 and 100')
        self.devices.update(webcam=webcam, microphone=microphone, speaker=speaker, volume=volume)

    def configure_devices(self, body):
        with self.lock:
            camera_was_on = self.devices['webcam']
            self.set_devices(bool(body['webcam']), bool(body['microphone']), bool(body['speaker']), int(body['volume']))
            if camera_was_on != self.devices['webcam']:
                self.generation += 1
                self.restart_camera()
            self.push_state(DEVICES, self.device_state())
            return self.device_state()

    def switch_camera(self, body):
        lens = body.get('camera')
        if lens not in LENSES:
            raise HttpError(400, 'Unknown camera')
        with self.lock:
            if lens != self.lens:
                self.lens, self.revision, self.generation = lens, self.revision + 1, self.generation + 1
                self.restart_camera()
            state = self.camera_state()
            self.push_state(CAMERA, state)
            return state

    def set_controls(self, body):
        with self.lock:
            if body.get('camera') != self.lens:
                raise HttpError(409, 'The camera changed')
            lens, current = LENSES[self.lens], self.controls[self.lens]
            focus, zoom = body.get('focus'), body.get('zoom')
            if focus is not None:
                if focus not in ('auto', 'locked', 'refocus') or not lens['focus']:
                    raise HttpError(409, 'This camera does not support that focus control')
                if focus == 'locked' and not lens['lock']:
                    raise HttpError(409, 'This camera cannot lock focus')
                if focus != 'refocus':
                    current['focus'] = focus
                current['focusState'] = 'locked' if current['focus'] == 'locked' else 'focused'
            if zoom is not None:
                if not lens['min'] <= float(zoom) <= lens['max']:
                    raise HttpError(400, 'Zoom out of range')
                if float(zoom) != current['zoom']:
                    current['zoom'] = float(zoom)
                    self.restart_camera()
            self.push_state(CAMERA, self.camera_state())
            return self.camera_controls()

    def claim(self, body):
        session = str(uuid.UUID(body['sessionId']))
        with self.lock:
            self.session, self.token = session, self.token + 1
            self.restart_camera()
            return self.background_state()

    def check_session(self, session):
        if not session or str(uuid.UUID(session)) != self.session:
            raise HttpError(409, 'Another computer holds the phone background session')

    def upload(self, query, image):
        with self.lock:
            self.check_session(query.get('sessionId'))
            if not 0 < len(image) <= MAX_IMAGE:
                raise HttpError(413, 'Background image too large')
            digest = hashlib.sha256(image).hexdigest()
            if digest != query.get('hash'):
                raise HttpError(400, 'The image does not match its hash')
            with open(os.path.join(self.images, digest), 'wb') as file:
                file.write(image)
            self.uploads.add(digest)

    def configure_background(self, body):
        with self.lock:
            self.check_session(body.get('sessionId'))
            revision, enabled, digest, view = int(body['revision']), bool(body['enabled']), body.get('assetHash'), body['view']
            if revision <= self.bg_revision:
                raise HttpError(409, 'Stale background revision')
            if enabled and digest not in self.uploads:
                raise HttpError(409, 'Upload the background image first')
            self.bg_revision = revision
            self.bg.update(enabled=enabled, assetHash=digest if enabled else None,
                           view={k: view[k] for k in ('cropZoom', 'focusX', 'focusY', 'manualRotation')})
            self.restart_camera()
            self.push_state(CAMERA, self.camera_state())
            return self.background_state()

    def receive_audio(self, content_type, pcm):
        rate = re.search(r'rate=(\d+)', content_type)
        channels = re.search(r'channels=(\d+)', content_type)
        if not content_type.startswith('audio/L16') or not rate or not channels or len(pcm) % 2:
            raise HttpError(415, 'Send 16-bit PCM as audio/L16')
        with self.lock:
            if not self.devices['speaker']:
                raise HttpError(409, 'The phone speaker is off')
            self.audio.update(chunks=self.audio['chunks'] + 1, bytes=self.audio['bytes'] + len(pcm),
                              sampleRate=int(rate[1]), channels=int(channels[1]))


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    phone: Phone

    def log_message(self, *args):
        pass

    def reply(self, status, value=None):
        body = json.dumps(value).encode() if value is not None else b''
        self.send_response(status)
        if value is not None:
            self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length', 0)))

    def handle_request(self, method):
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        route, phone = (method, url.path), self.phone
        if route == ('GET', '/health'):
            return self.reply(200, dict(service='teltaria', deviceId=phone.device_id))
        # Every other request carries the pairing code; a wrong one is refused with 401.
        if self.headers.get('X-Pairing-Code') != phone.code:
            self.body()
            raise HttpError(401, 'Wrong pairing code')
        if route == ('GET', '/stream'):
            return self.stream(phone.open_stream(query))
        if route == ('PUT', '/background/image'):
            phone.upload(query, self.body())
            return self.reply(204)
        if route == ('POST', '/audio'):
            phone.receive_audio(self.headers.get('Content-Type', ''), self.body())
            return self.reply(204)
        if route == ('GET', '/audio'):
            return self.reply(200, phone.audio)
        if route == ('GET', '/background'):
            with phone.lock:
                return self.reply(200, phone.background_state())
        actions = {'/camera': phone.switch_camera, '/controls': phone.set_controls, '/devices': phone.configure_devices,
                   '/background/claim': phone.claim, '/background/config': phone.configure_background}
        if method == 'POST' and url.path in actions:
            return self.reply(200, actions[url.path](json.loads(self.body())))
        raise HttpError(404, 'Not found')

    def stream(self, stream):
        self.close_connection = True
        self.send_response(200)
        self.send_header('Content-Type', 'application/vnd.teltaria.stream')
        self.send_header('Connection', 'close')
        self.end_headers()
        try:
            while not stream.closed.is_set():
                try:
                    message = stream.messages.get(timeout=1)
                except queue.Empty:
                    message = struct.pack('>IB', 0, KEEPALIVE)
                self.wfile.write(message)
        except OSError:
            pass
        finally:
            self.phone.close_stream(stream)

    def dispatch(self, method):
        try:
            self.handle_request(method)
        except HttpError as error:
            self.reply(error.status, dict(error=str(error)))
        except (KeyError, ValueError, TypeError) as error:
            self.reply(400, dict(error=f'Bad request: {error}'))

    def do_GET(self):
        self.dispatch('GET')

    def do_POST(self):
        self.dispatch('POST')

    def do_PUT(self):
        self.dispatch('PUT')


def encode_name(name):
    return b''.join(bytes([len(p)]) + p for p in (label.encode() for label in name.split('.'))) + b'\0'


def mdns_responder(phone, host, port):
    """Answers PTR queries for _teltaria._tcp.local with PTR + SRV (+ A), sent back to the asker."""
    service = '_teltaria._tcp.local'
    instance = f'{phone.name}.{service}'
    target = f'teltaria-{phone.device_id[:8]}.local'
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(('0.0.0.0', 5353))
    sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton('224.0.0.251') + socket.inet_aton(host))

    def record(name, kind, data):
        return encode_name(name) + struct.pack('>HHIH', kind, 1, 120, len(data)) + data

    answer = (record(service, 12, encode_name(instance))
              + record(instance, 33, struct.pack('>HHH', 0, 0, port) + encode_name(target))
              + record(target, 1, socket.inet_aton(host)))
    wanted = encode_name(service).lower()
    while True:
        packet, sender = sock.recvfrom(9000)
        if len(packet) < 12 or packet[2] & 0x80 or wanted not in packet.lower():
            continue
        sock.sendto(packet[:2] + struct.pack('>HHHHH', 0x8400, 0, 2, 0, 1) + answer, sender)


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--host', default='0.0.0.0', help='address to serve on; mDNS answers on a given non-loopback address')
    parser.add_argument('--port', type=int, default=4747, help='HTTP port; 0 picks a free one')
    parser.add_argument('--code', default='123456', help='6-digit pairing code')
    parser.add_argument('--jpeg', action='store_true', help='send JPEG frames instead of H.264')
    parser.add_argument('--name', default='Test phone')
    parser.add_argument('--device-id', default=str(uuid.uuid4()))
    args = parser.parse_args()
    phone = Phone(args.code, args.jpeg, args.name, str(uuid.UUID(args.device_id)))
    Handler.phone = phone
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    port = server.server_address[1]
    if args.host != '0.0.0.0' and not ipaddress.ip_address(args.host).is_loopback:
        threading.Thread(target=mdns_responder, args=(phone, args.host, port), daemon=True).start()
    print(f'listening on {args.host}:{port}', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        with phone.lock:
            if phone.encoder:
                phone.encoder.stop()


if __name__ == '__main__':
    main()
