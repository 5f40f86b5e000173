#!/usr/bin/python3
# Stands in for the segmentation models: writes blank models that keep the manifests' contract.
"""Writes the three segmentation placeholders and their manifests into this folder (or the one
given): each model takes an NHWC [1,H,W,3] RGB image in 0..1 and answers a [1,H,W,1] probability
of 0 everywhere, so the engine runs for real but finds no person and no chair.

Needs Debian's python3-onnx.  Usage: make_placeholders.py [folder]
"""
import hashlib, json, os, sys

from onnx import TensorProto, checker, helper

MODELS = [  # (name, side, output semantics)
    ('selfie-segmentation', 256, 'person_probability'),
    ('portrait-matting', 512, 'person_probability'),
    ('chair-segmentation', 256, 'chair_probability'),
]


def model(side):
    shape = [1, side, side, 3]
    graph = helper.make_graph(
        [helper.make_node('ReduceMean', ['image'], ['mean'], axes=[3], keepdims=1),
         helper.make_node('Mul', ['mean', 'zero'], ['probability'])],
        'placeholder',
        [helper.make_tensor_value_info('image', TensorProto.FLOAT, shape)],
        [helper.make_tensor_value_info('probability', TensorProto.FLOAT, shape[:3] + [1])],
        [helper.make_tensor('zero', TensorProto.FLOAT, [], [0.0])])
    result = helper.make_model(graph, producer_name='teltaria-placeholder',
                               opset_imports=[helper.make_opsetid('', 13)])
    result.ir_version = 8
    checker.check_model(result)
    return result.SerializeToString()


def main():
    folder = sys.argv[1] if len(sys.argv) > 1 else os.path.dirname(os.path.abspath(__file__))
    for name, side, semantics in MODELS:
        data = model(side)
        with open(os.path.join(folder, name + '.onnx'), 'wb') as handle:
            handle.write(data)
        manifest = {
            'modelFile': name + '.onnx', 'sha256': hashlib.sha256(data).hexdigest(),
            'inputName': 'image', 'outputName': 'probability',
            'inputShape': [1, side, side, 3], 'outputShape': [1, side, side, 1],
            'layout': 'NHWC', 'normalization': 'rgb_0_1', 'outputSemantics': semantics,
            'resize': 'stretch'}
        with open(os.path.join(folder, name + '.manifest.json'), 'w') as handle:
            json.dump(manifest, handle, indent=2)
            handle.write('\n')


if __name__ == '__main__':
    main()
