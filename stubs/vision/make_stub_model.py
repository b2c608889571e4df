#!/usr/bin/env python3
"""Stand-in for the CLIP vision model, which can't be had here.

Writes clip-vision.onnx beside this script: input "pixel_values" [batch, 3, 224, 224], output
"image_embeds" [batch, 48], the picture averaged down to a 4 x 4 grid of colours less their mean,
so that alike pictures give alike vectors, also when one is lighter. The real model goes to Tools/vision/clip-vision.onnx next to the exe.
The ONNX protobuf is written by hand (python3, no packages): python3 make_stub_model.py
"""
import os


def varint(n):
    out = b""
    while True:
        byte, n = n & 0x7F, n >> 7
        out += bytes([byte | (0x80 if n else 0)])
        if not n:
            return out


def field(number, value):
    if isinstance(value, int):
        return varint(number << 3) + varint(value)
    data = value.encode() if isinstance(value, str) else value
    return varint(number << 3 | 2) + varint(len(data)) + data


def tensor(name, dims):
    shape = b"".join(field(1, field(2, d) if isinstance(d, str) else field(1, d)) for d in dims)
    return field(1, name) + field(2, field(1, field(1, 1) + field(2, shape)))


def ints(name, values):
    return field(1, name) + field(20, 7) + b"".join(field(8, v) for v in values)


pool = field(1, "pixel_values") + field(2, "pooled") + field(3, "average") + field(4, "AveragePool") \
    + field(5, ints("kernel_shape", [56, 56])) + field(5, ints("strides", [56, 56]))
flatten = field(1, "pooled") + field(2, "grid") + field(3, "flatten") + field(4, "Flatten") \
    + field(5, field(1, "axis") + field(20, 2) + field(3, 1))
mean = field(1, "grid") + field(2, "mean") + field(3, "mean") + field(4, "ReduceMean") + field(5, ints("axes", [1]))
centre = field(1, "grid") + field(1, "mean") + field(2, "image_embeds") + field(3, "centre") + field(4, "Sub")
graph = field(1, pool) + field(1, flatten) + field(1, mean) + field(1, centre) + field(2, "clip-vision-stand-in") \
    + field(11, tensor("pixel_values", ["batch", 3, 224, 224])) + field(12, tensor("image_embeds", ["batch", 48]))
model = field(1, 8) + field(2, "photo-time-fixer stubs/vision") + field(7, graph) + field(8, field(1, "") + field(2, 13))

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "clip-vision.onnx"), "wb") as output:
    output.write(model)
