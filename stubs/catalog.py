"""Placeholder: answers nothing yet."""


def handle(data_dir, method, path, query, body):
    return None
