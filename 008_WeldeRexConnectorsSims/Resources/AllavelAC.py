# AllavelAC: an Assetto Corsa Python app that publishes every car in the session to the
# shared-memory mapping Local\AllavelAC, in the layout of AllavelAcLayout.cs (header at 0,
# one 0x100-byte block per car from 0x400). The two sequence words at 8 and 12 bracket
# every write, so a reader can tell a torn copy.
import ac
import acsys
import mmap
import os
import struct

NAME = "Local\\AllavelAC"
HEADER = 0x400
STRIDE = 0x100
MAX_CARS = 64
SIZE = HEADER + STRIDE * MAX_CARS
APP_VERSION = 1

shm = None
seq = 0
clock = 0.0


def text(value, length):
    raw = str(value).encode("utf-8")[:length - 1]
    return raw + b"\0" * (length - len(raw))


def state(car, what, default=0):
    try:
        return ac.getCarState(car, what)
    except Exception:
        return default


def acMain(ac_version):
    global shm
    shm = mmap.mmap(-1, SIZE, NAME)
    ac.newApp("AllavelAC")
    return "AllavelAC"


def acUpdate(deltaT):
    global seq, clock
    if shm is None:
        return
    seq += 1
    clock += deltaT
    cars = min(ac.getCarsCount(), MAX_CARS)

    shm.seek(0x08)
    shm.write(struct.pack("<i", seq))
    shm.seek(0)
    shm.write(b"RVAC" + struct.pack("<i", 1))
    shm.seek(0x10)
    shm.write(struct.pack("<iifi", cars, ac.getFocusedCar(), clock, seq))
    shm.write(text(ac.getTrackName(0), 64))
    shm.write(text(ac.getTrackConfiguration(0), 64))
    shm.write(struct.pack("<f", ac.getTrackLength(0)))
    shm.write(text(ac.getServerName(), 64))
    shm.write(struct.pack("<i", APP_VERSION))
    shm.write(text(os.getcwd(), 512))

    for car in range(cars):
        x, y, z = state(car, acsys.CS.WorldPosition, (0.0, 0.0, 0.0))
        splits = list(state(car, acsys.CS.LastSplits, []))[:3]
        block = struct.pack("<ii", car, 1 if ac.isConnected(car) else 0)
        block += text(ac.getDriverName(car), 64)
        block += text(ac.getCarName(car), 64)
        block += text(ac.getCarTyreCompound(car), 32)
        block += struct.pack("<fffff", state(car, acsys.CS.NormalizedSplinePosition), x, y, z,
                             state(car, acsys.CS.SpeedKMH))
        block += struct.pack("<iiii", state(car, acsys.CS.LapCount), state(car, acsys.CS.BestLap),
                             state(car, acsys.CS.LastLap), state(car, acsys.CS.LapTime))
        block += struct.pack("<iiiiii", ac.isCarInPitline(car), ac.isCarInPit(car),
                             ac.getCarLeaderboardPosition(car), ac.getCarRealTimeLeaderboardPosition(car),
                             int(state(car, acsys.CS.LapInvalidated, -1)), len(splits))
        block += b"".join(struct.pack("<i", int(s)) for s in splits)
        shm.seek(HEADER + car * STRIDE)
        shm.write(block + b"\0" * (STRIDE - len(block)))

    shm.seek(0x0C)
    shm.write(struct.pack("<i", seq))


def acShutdown():
    global shm
    if shm is not None:
        shm.close()
        shm = None
